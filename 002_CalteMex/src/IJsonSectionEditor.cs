/*
 * Editor contract: receives a model through SetModel and reports edits through DataChanged.
 */
using System;

public interface IJsonSectionEditor<TModel>
{
    bool IsEditorEnabled { get; }
    void SetModel(TModel model);
    event EventHandler DataChanged;
}
