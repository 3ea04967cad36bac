/*
 * Maps a phylum name to a kingdom label by checking three fixed sets that ignore case, and falls
 * back to "Unknown" for any name in none of them.
 */
using System.Collections.Generic;

namespace CountryPresets
{
    internal static class KingdomResolver
    {
        /// <summary>
        /// Lookups compare the whole name, ignoring case only. Names are not trimmed, so "
        /// Chordata" with a leading space is not found.
        /// </summary>
        private static readonly HashSet<string> AnimalPhyla = new(StringComparer.OrdinalIgnoreCase)
        {
            "Acanthocephala",
            "Annelida",
            "Arthropoda",
            "Brachiopoda",
            "Bryozoa",
            "Chaetognatha",
            "Chordata",
            "Cnidaria",
            "Ctenophora",
            "Echinodermata",
            "Hemichordata",
            "Mollusca",
            "Nematoda",
            "Nematomorpha",
            "Onychophora",
            "Phoronida",
            "Platyhelminthes",
            "Porifera",
            "Priapulida",
            "Rotifera",
            "Tardigrada"
        };

        private static readonly HashSet<string> PlantPhyla = new(StringComparer.OrdinalIgnoreCase)
        {
            "Anthophyta",
            "Bryophyta",
            "Charophyta",
            "Chlorophyta",
            "Cycadophyta",
            "Ginkgophyta",
            "Lycopodiophyta",
            "Magnoliophyta",
            "Marchantiophyta",
            "Pinophyta",
            "Polypodiophyta",
            "Pteridophyta",
            "Sphenophyta",
            "Tracheophyta"
        };

        private static readonly HashSet<string> FungalPhyla = new(StringComparer.OrdinalIgnoreCase)
        {
            "Ascomycota",
            "Basidiomycota",
            "Chytridiomycota",
            "Glomeromycota",
            "Zygomycota" 
        };

        /// <summary>
        /// The sets share no names, so the order of the checks does not change the result.
        /// "mollusca" gives "Animalia", while a phylum absent from every set gives "Unknown".
        /// </summary>
        public static string GetKingdom(string phylumName)
        {
            if (AnimalPhyla.Contains(phylumName))
                return "Animalia";

            if (PlantPhyla.Contains(phylumName))
                return "Plantae";

            if (FungalPhyla.Contains(phylumName))
                return "Fungi";

            return "Unknown";
        }
    }
}
