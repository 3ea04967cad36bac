/*
 * Holds two parallel sets of six properties, one DropdownValue2 selection and one plain string for
 * each matrix field. Both sets can keep their values at the same time, and the string properties
 * start as null until assigned.
 */
namespace WinFormsMdiPrototype
{
    public sealed class MatrixDescription1ModeCache
    {
        public DropdownValue2 FossilAssemblage { get; set; }
        public DropdownValue2 FossilDensity { get; set; }
        public DropdownValue2 SpeciesComposition { get; set; }
        public DropdownValue2 PlateSurface { get; set; }
        public DropdownValue2 Relief { get; set; }
        public DropdownValue2 Ornamentation { get; set; }

        public string FossilAssemblageText { get; set; }
        public string FossilDensityText { get; set; }
        public string SpeciesCompositionText { get; set; }
        public string PlateSurfaceText { get; set; }
        public string ReliefText { get; set; }
        public string OrnamentationText { get; set; }
    }
}
