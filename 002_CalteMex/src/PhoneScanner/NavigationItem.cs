/*
 * Holds one navigation entry's key, title, DataNode accessor and tree path, all set once by the
 * constructor and exposed through get-only properties.
 */
namespace PhoneScanner {
    internal sealed class NavigationItem {
        public string Key { get; }
        public string Title { get; }
        public DataNode Accessor { get; }
        public string[] TreePath { get; }

        public NavigationItem(string key, string title, DataNode accessor, string[] treePath) {
            Key = key;
            Title = title;
            Accessor = accessor;
            TreePath = treePath;
        }
    }
}
