/*
 * Builds C# attribute nodes for code next to a given declaration. The attribute type is looked up
 * by full CLR name in the solution's symbol scope, including libraries. The element factory bound
 * to that declaration then creates the attribute.
 */
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;

namespace StarterKitDevelopment.Attribute
{
    public class AttributesFactory
    {
        private readonly IDeclaration _attributesOwner;

        public AttributesFactory(IDeclaration attributesOwner)
        {
            _attributesOwner = attributesOwner;
        }

        public IAttribute CreateAttribute(string name, params AttributeValue[] args)
        {
            var factory = CSharpElementFactory.GetInstance(_attributesOwner);
            var attributeType = GetTypeElement(_attributesOwner, name);
            // Non-empty args become positional arguments with no named ones; null or no args, e.g.
            // CreateAttribute("X"), use the argument-free overload.
            var element = args != null && args.Length > 0 ? factory.CreateAttribute(attributeType, args, new Pair<string, AttributeValue>[] { }) : factory.CreateAttribute(attributeType);
            return element;
        }

        private ITypeElement GetTypeElement(IDeclaration declaration, string typeName)
        {
            var cache = declaration.GetPsiServices().Symbols;
            return cache.GetSymbolScope(LibrarySymbolScope.FULL, true).GetTypeElementByCLRName(typeName);
        }
    }
}
