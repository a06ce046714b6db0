namespace SOLNOTEC.License
{
    /// <summary>
    /// The fields of a licence entry name; isEntry is false when the name was not an entry.
    /// </summary>
    public class SkuKey
    {
        string _sku = string.Empty;
        string _key = string.Empty;
        string _id = string.Empty;
        string _version = string.Empty;
        string _bundle = string.Empty;
        bool _isEntry = false;

        public string sku { get { return _sku; } set { _sku = value; } }
        public string key { get { return _key; } set { _key = value; } }
        public string id { get { return _id; } set { _id = value; } }
        public string version { get { return _version; } set { _version = value; } }
        public string bundle { get { return _bundle; } set { _bundle = value; } }
        public bool isEntry { get { return _isEntry; } set { _isEntry = value; } }
    }
}
