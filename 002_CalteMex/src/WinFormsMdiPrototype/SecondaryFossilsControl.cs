using CalteMex.Entities;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public sealed partial class SecondaryFossilsControl :
        SectionEditorControlBase<
            CalteMex.Entities.MuseumSpecimenRecord,
            CalteMex.Entities.SecondaryFossils>,
        ISaveRequestingEditor<CalteMex.Entities.MuseumSpecimenRecord>,
        IJsonSectionEditor<CalteMex.Entities.MuseumSpecimenRecord>
    {
    }
}
