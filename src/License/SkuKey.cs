/*
 * Groups the sku, key, id, version and bundle strings with an isEntry flag; unset strings are
 * null.
 */
using Newtonsoft.Json;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public struct SkuKey
    {
        public string sku;
        public string key;
        public string id;
        public string version;
        public string bundle;
        public bool isEntry;
    }
}
