/*
 * JSON model of the list of known collections plus the id of the active one. The active collection
 * is looked up from that id and is never stored on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CalteMex.Collections;

public sealed class CollectionCatalog
{
    [JsonPropertyName("active_collection_id")]
    public Guid? ActiveCollectionId { get; set; }

    [JsonPropertyName("collections")]
    public List<CollectionDefinition> Collections { get; set; } = [];

    [JsonIgnore]
    public CollectionDefinition? ActiveCollection
    {
        get
        {
            // Returns null when no id is set, when the id matches no entry, or when Collections is
            // null. If ids are duplicated, the first match in list order wins.
            if (ActiveCollectionId is not Guid activeId)
            {
                return null;
            }

            return Collections?.FirstOrDefault(collection => collection.Id == activeId);
        }
    }

    public CollectionDefinition? Find(Guid collectionId)
    {
        return Collections?.FirstOrDefault(collection => collection.Id == collectionId);
    }
}
