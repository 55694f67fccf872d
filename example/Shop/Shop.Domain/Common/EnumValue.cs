/*
 * Holds a value limited to the set a subclass returns from PossibleValues; the value-taking
 * constructor throws ArgumentException for anything else.
 */
namespace Shop.Domain.Common;

public abstract class EnumValue<T>
{
    public T Value { get; init; } = default!;

    protected EnumValue()
    {
    }

    protected EnumValue(T value)
    {
        if (!PossibleValues.Contains(value))
            throw new ArgumentException($"'{value}' is not a valid value.", nameof(value));

        Value = value;
    }

    protected abstract HashSet<T> PossibleValues { get; }
}
