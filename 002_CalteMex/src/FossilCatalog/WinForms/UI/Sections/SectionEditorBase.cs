/*
 * Abstract WinForms UserControl base for an editor of one section of a TRecord. Subclasses supply
 * the key, title, load and save.
 */
using System.Windows.Forms;

namespace FossilCatalog.WinForms.UI.Sections
{
    public abstract class SectionEditorBase<TRecord> : UserControl, ISectionEditor<TRecord>
    {
        public abstract string Key { get; }
        public abstract string Title { get; }

        public abstract void LoadFrom(TRecord record);

        public abstract void SaveTo(TRecord record);

        /// <summary>
        /// By default validation passes with a null error; override to reject input.
        /// </summary>
        public virtual bool ValidateSection(out string error)
        {
            error = null;
            return true;
        }
    }
}
