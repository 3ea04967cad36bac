/*
 * Holds twelve on/off flags, all true by default, that name sections of a fossil record for a
 * mobile export. All gives a fully enabled instance. Clone copies every flag into a new instance,
 * so a caller can change the copy without altering the source.
 */
namespace CalteMex.UI
{
    public sealed class FossilMobileExportSectionOptions
    {
        public bool Lithostratigraphy { get; set; } = true;
        public bool GeologicalAge { get; set; } = true;
        public bool ObservedLithology { get; set; } = true;
        public bool PaleocoordinateAndReferences { get; set; } = true;
        public bool PhysicalDescription { get; set; } = true;
        public bool MatrixDescription { get; set; } = true;
        public bool Taphonomy { get; set; } = true;
        public bool PaleoecologicalInterpretation { get; set; } = true;
        public bool ConservationState { get; set; } = true;
        public bool MuseumExhibitionValue { get; set; } = true;
        public bool ScientificValue { get; set; } = true;
        public bool PublicExhibitText { get; set; } = true;

        /// <summary>
        /// Since every flag defaults to true, this is the same as calling the constructor.
        /// </summary>
        public static FossilMobileExportSectionOptions All()
        {
            return new FossilMobileExportSectionOptions();
        }

        /// <summary>
        /// Each flag is copied by name. A property left out of this initializer would come back as
        /// its default true instead of the source's value.
        /// </summary>
        public FossilMobileExportSectionOptions Clone()
        {
            return new FossilMobileExportSectionOptions
            {
                Lithostratigraphy = Lithostratigraphy,
                GeologicalAge = GeologicalAge,
                ObservedLithology = ObservedLithology,
                PaleocoordinateAndReferences = PaleocoordinateAndReferences,
                PhysicalDescription = PhysicalDescription,
                MatrixDescription = MatrixDescription,
                Taphonomy = Taphonomy,
                PaleoecologicalInterpretation = PaleoecologicalInterpretation,
                ConservationState = ConservationState,
                MuseumExhibitionValue = MuseumExhibitionValue,
                ScientificValue = ScientificValue,
                PublicExhibitText = PublicExhibitText
            };
        }
    }
}
