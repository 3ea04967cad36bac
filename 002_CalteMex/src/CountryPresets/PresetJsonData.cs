/*
 * Embedded JSON documents, one per country. Each holds a country code and name, a list of
 * provinces or states, and named presets. Each constant is a verbatim string in which doubled
 * quotes become single quotes, so the text is plain JSON. Every preset has a name, an interval and
 * an outputFolderName. Optional keys are provinceOrState, stratigraphicGroup, formation, baseName,
 * lithology, forceNonBasicRanksIntoBasicRanks and a boundingBox given as longitude and latitude
 * limits.
 */
namespace CountryPresets
{
    /// <summary>
    /// Holds text constants only; no parsing happens here.
    /// </summary>
    internal static class PresetJsonData
    {
        /// <summary>
        /// Eight provinces and seven presets. Only the Quebec and Ontario presets carry bounding
        /// boxes. The three Quebec presets share one box and narrow from interval to Lorraine group
        /// to Nicolet River formation.
        /// </summary>
        public const string Canada = @"{
  ""countryCode"": ""CA"",
  ""countryName"": ""Canada"",
  ""provincesOrStates"": [
    ""Alberta"",
    ""British Columbia"",
    ""Manitoba"",
    ""Newfoundland and Labrador"",
    ""Nova Scotia"",
    ""Ontario"",
    ""Quebec"",
    ""Saskatchewan""
  ],
  ""presets"": [
    {
      ""name"": ""Quebec Ordovician - General"",
      ""provinceOrState"": ""Quebec"",
      ""interval"": ""Ordovician"",
      ""boundingBox"": { ""lngMin"": -80, ""latMin"": 44, ""lngMax"": -57, ""latMax"": 63 },
      ""outputFolderName"": ""CA_QC_Ordovician""
    },
    {
      ""name"": ""Quebec - Lorraine Group"",
      ""provinceOrState"": ""Quebec"",
      ""interval"": ""Ordovician"",
      ""stratigraphicGroup"": ""Lorraine"",
      ""boundingBox"": { ""lngMin"": -80, ""latMin"": 44, ""lngMax"": -57, ""latMax"": 63 },
      ""outputFolderName"": ""CA_QC_Lorraine_Ordovician""
    },
    {
      ""name"": ""Quebec - Nicolet River Formation"",
      ""provinceOrState"": ""Quebec"",
      ""interval"": ""Ordovician"",
      ""stratigraphicGroup"": ""Lorraine"",
      ""formation"": ""Nicolet River"",
      ""boundingBox"": { ""lngMin"": -80, ""latMin"": 44, ""lngMax"": -57, ""latMax"": 63 },
      ""outputFolderName"": ""CA_QC_Nicolet_River""
    },
    {
      ""name"": ""Ontario Ordovician - General"",
      ""provinceOrState"": ""Ontario"",
      ""interval"": ""Ordovician"",
      ""boundingBox"": { ""lngMin"": -95, ""latMin"": 41, ""lngMax"": -74, ""latMax"": 57 },
      ""outputFolderName"": ""CA_ON_Ordovician""
    },
    {
      ""name"": ""Alberta Cretaceous - Dinosauria"",
      ""provinceOrState"": ""Alberta"",
      ""interval"": ""Cretaceous"",
      ""baseName"": ""Dinosauria"",
      ""forceNonBasicRanksIntoBasicRanks"": true,
      ""outputFolderName"": ""CA_AB_Cretaceous_Dinosauria""
    },
    {
      ""name"": ""British Columbia - Burgess Shale"",
      ""provinceOrState"": ""British Columbia"",
      ""interval"": ""Cambrian"",
      ""formation"": ""Burgess Shale"",
      ""outputFolderName"": ""CA_BC_Burgess_Shale""
    },
    {
      ""name"": ""Newfoundland - Ediacaran"",
      ""provinceOrState"": ""Newfoundland and Labrador"",
      ""interval"": ""Ediacaran"",
      ""outputFolderName"": ""CA_NL_Ediacaran""
    }
  ]
}";
        /// <summary>
        /// Eleven states and six presets, none with a bounding box. Arizona, Kansas, New York,
        /// Pennsylvania and South Dakota have no preset. The two Dinosauria presets set
        /// forceNonBasicRanksIntoBasicRanks.
        /// </summary>
        public const string UnitedStates = @"{
  ""countryCode"": ""US"",
  ""countryName"": ""United States"",
  ""provincesOrStates"": [
    ""Arizona"",
    ""Colorado"",
    ""Illinois"",
    ""Kansas"",
    ""Montana"",
    ""New York"",
    ""Ohio"",
    ""Pennsylvania"",
    ""South Dakota"",
    ""Utah"",
    ""Wyoming""
  ],
  ""presets"": [
    {
      ""name"": ""Morrison Formation - Dinosauria"",
      ""provinceOrState"": ""Colorado"",
      ""interval"": ""Jurassic"",
      ""formation"": ""Morrison"",
      ""baseName"": ""Dinosauria"",
      ""forceNonBasicRanksIntoBasicRanks"": true,
      ""outputFolderName"": ""US_CO_Morrison_Dinosauria""
    },
    {
      ""name"": ""Green River Formation"",
      ""provinceOrState"": ""Wyoming"",
      ""interval"": ""Eocene"",
      ""formation"": ""Green River"",
      ""outputFolderName"": ""US_WY_Green_River""
    },
    {
      ""name"": ""Hell Creek Formation - Dinosauria"",
      ""provinceOrState"": ""Montana"",
      ""interval"": ""Cretaceous"",
      ""formation"": ""Hell Creek"",
      ""baseName"": ""Dinosauria"",
      ""forceNonBasicRanksIntoBasicRanks"": true,
      ""outputFolderName"": ""US_MT_Hell_Creek_Dinosauria""
    },
    {
      ""name"": ""Mazon Creek"",
      ""provinceOrState"": ""Illinois"",
      ""interval"": ""Pennsylvanian"",
      ""formation"": ""Mazon Creek"",
      ""outputFolderName"": ""US_IL_Mazon_Creek""
    },
    {
      ""name"": ""Wheeler Shale - Cambrian"",
      ""provinceOrState"": ""Utah"",
      ""interval"": ""Cambrian"",
      ""formation"": ""Wheeler"",
      ""outputFolderName"": ""US_UT_Wheeler_Shale""
    },
    {
      ""name"": ""Cincinnatian - Ordovician"",
      ""provinceOrState"": ""Ohio"",
      ""interval"": ""Ordovician"",
      ""outputFolderName"": ""US_OH_Cincinnatian_Ordovician""
    }
  ]
}";
        /// <summary>
        /// Four nations and three presets; Scotland and Northern Ireland have none.
        /// </summary>
        public const string UnitedKingdom = @"{
  ""countryCode"": ""GB"",
  ""countryName"": ""United Kingdom"",
  ""provincesOrStates"": [
    ""England"",
    ""Scotland"",
    ""Wales"",
    ""Northern Ireland""
  ],
  ""presets"": [
    {
      ""name"": ""Jurassic Coast"",
      ""provinceOrState"": ""England"",
      ""interval"": ""Jurassic"",
      ""outputFolderName"": ""GB_England_Jurassic_Coast""
    },
    {
      ""name"": ""London Clay"",
      ""provinceOrState"": ""England"",
      ""interval"": ""Eocene"",
      ""formation"": ""London Clay"",
      ""outputFolderName"": ""GB_England_London_Clay""
    },
    {
      ""name"": ""Silurian Wales"",
      ""provinceOrState"": ""Wales"",
      ""interval"": ""Silurian"",
      ""outputFolderName"": ""GB_Wales_Silurian""
    }
  ]
}";
        /// <summary>
        /// Province names contain a non-ASCII character. Only the Kem Kem preset names a province
        /// or stratigraphic group, and the two Trilobita presets omit provinceOrState.
        /// </summary>
        public const string Morocco = @"{
  ""countryCode"": ""MA"",
  ""countryName"": ""Morocco"",
  ""provincesOrStates"": [
    ""Drâa-Tafilalet"",
    ""Marrakesh-Safi"",
    ""Souss-Massa""
  ],
  ""presets"": [
    {
      ""name"": ""Kem Kem Group - Vertebrates"",
      ""provinceOrState"": ""Drâa-Tafilalet"",
      ""interval"": ""Cretaceous"",
      ""stratigraphicGroup"": ""Kem Kem"",
      ""baseName"": ""Vertebrata"",
      ""outputFolderName"": ""MA_Kem_Kem_Vertebrata""
    },
    {
      ""name"": ""Morocco Devonian - Trilobita"",
      ""interval"": ""Devonian"",
      ""baseName"": ""Trilobita"",
      ""outputFolderName"": ""MA_Devonian_Trilobita""
    },
    {
      ""name"": ""Morocco Ordovician - Trilobita"",
      ""interval"": ""Ordovician"",
      ""baseName"": ""Trilobita"",
      ""outputFolderName"": ""MA_Ordovician_Trilobita""
    }
  ]
}";
        /// <summary>
        /// Five states and three presets; only the Queensland Dinosauria preset forces ranks.
        /// </summary>
        public const string Australia = @"{
  ""countryCode"": ""AU"",
  ""countryName"": ""Australia"",
  ""provincesOrStates"": [
    ""New South Wales"",
    ""Queensland"",
    ""South Australia"",
    ""Victoria"",
    ""Western Australia""
  ],
  ""presets"": [
    {
      ""name"": ""Ediacara Biota"",
      ""provinceOrState"": ""South Australia"",
      ""interval"": ""Ediacaran"",
      ""outputFolderName"": ""AU_SA_Ediacara""
    },
    {
      ""name"": ""Gogo Formation"",
      ""provinceOrState"": ""Western Australia"",
      ""interval"": ""Devonian"",
      ""formation"": ""Gogo"",
      ""outputFolderName"": ""AU_WA_Gogo""
    },
    {
      ""name"": ""Queensland Cretaceous - Dinosauria"",
      ""provinceOrState"": ""Queensland"",
      ""interval"": ""Cretaceous"",
      ""baseName"": ""Dinosauria"",
      ""forceNonBasicRanksIntoBasicRanks"": true,
      ""outputFolderName"": ""AU_QLD_Cretaceous_Dinosauria""
    }
  ]
}";
        /// <summary>
        /// Two provinces, each with one preset.
        /// </summary>
        public const string China = @"{
  ""countryCode"": ""CN"",
  ""countryName"": ""China"",
  ""provincesOrStates"": [
    ""Liaoning"",
    ""Yunnan""
  ],
  ""presets"": [
    {
      ""name"": ""Yixian Formation"",
      ""provinceOrState"": ""Liaoning"",
      ""interval"": ""Cretaceous"",
      ""formation"": ""Yixian"",
      ""outputFolderName"": ""CN_Liaoning_Yixian""
    },
    {
      ""name"": ""Chengjiang Biota"",
      ""provinceOrState"": ""Yunnan"",
      ""interval"": ""Cambrian"",
      ""outputFolderName"": ""CN_Yunnan_Chengjiang""
    }
  ]
}";
        /// <summary>
        /// A state name contains a non-ASCII character. Solnhofen is the only preset in any country
        /// with lithology, and Messel Pit omits provinceOrState.
        /// </summary>
        public const string Germany = @"{
  ""countryCode"": ""DE"",
  ""countryName"": ""Germany"",
  ""provincesOrStates"": [
    ""Bavaria"",
    ""Baden-Württemberg"",
    ""North Rhine-Westphalia""
  ],
  ""presets"": [
    {
      ""name"": ""Solnhofen Limestone"",
      ""provinceOrState"": ""Bavaria"",
      ""interval"": ""Jurassic"",
      ""formation"": ""Solnhofen"",
      ""lithology"": ""limestone"",
      ""outputFolderName"": ""DE_Bavaria_Solnhofen""
    },
    {
      ""name"": ""Messel Pit"",
      ""interval"": ""Eocene"",
      ""outputFolderName"": ""DE_Messel_Eocene""
    }
  ]
}";
    }
}
