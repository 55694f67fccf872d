/*
 * Builds the vertical grid shown in the create-repository dialog: a prompt, one checkbox each for
 * ByIdAsync, AddAsync and GetAllAsync, and a "Folder:" label. Each checkbox's state is read back
 * as a plain bool.
 */
using JetBrains.ProjectModel;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.RichText;
using JetBrains.Util.Media;
using static JetBrains.IDE.UI.Extensions.BeControls;

namespace StarterKitDevelopment.CreateRepository
{
    public class CreateRepositoryDialogContent
    {
        private readonly BeCheckbox _byIdCheckbox;
        private readonly BeCheckbox _addCheckbox;
        private readonly BeCheckbox _getAllCheckbox;

        public BeGrid Control { get; }
        /// <summary>
        /// The checkbox property holds a nullable bool, so both an unset (null) value and false
        /// read as false.
        /// </summary>
        public bool ByIdCheckboxValue => _byIdCheckbox.Property.Value == true;
        public bool AddCheckboxValue => _addCheckbox.Property.Value == true;
        public bool GetAllCheckboxValue => _getAllCheckbox.Property.Value == true;

        public CreateRepositoryDialogContent(ISolution solution)
        {
            _byIdCheckbox = GetCheckBox("ByIdAsync", "CreateRepositoryContextAction.ByIdAsync");
            _addCheckbox = GetCheckBox("AddAsync", "CreateRepositoryContextAction.AddAsync");
            _getAllCheckbox = GetCheckBox("GetAllAsync", "CreateRepositoryContextAction.GetAllAsync");
            // Rows are stacked top to bottom in argument order, and every row uses Fill sizing.
            Control = GetGrid(GridOrientation.Vertical,
                (GetRichText("Select methods to create:"), BeSizingType.Fill),
                (_byIdCheckbox, BeSizingType.Fill),
                (_addCheckbox, BeSizingType.Fill),
                (_getAllCheckbox, BeSizingType.Fill),
                (GetRichText("Folder:"), BeSizingType.Fill)
            );
        }
    }
}
