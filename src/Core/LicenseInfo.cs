using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALMEVO.Core
{
    /// <summary>The license fields — shared by registration and firm license files.</summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Empty-string defaults keep every field in written files, since the serializer settings
        /// drop only null members.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Email = "";
        public string Firm = "";
        public string Issued = "";
        public string Expires = "";
        public string Machine = "";
        public string Key = "";
    }

    /// <summary>The user's local registration (personal or received firm license).</summary>
    public class Registration
    {
        /// <summary>
        /// False when the file lacks this field.
        /// </summary>
        public bool HaveKey;
        public string Name = "";
        public string Email = "";
        public string Firm = "";
    }
}
