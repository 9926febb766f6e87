/*
 * Attribute describing a license property: its name, kind, whether it is required, and the version
 * that added it.
 */
using System;

namespace Common.license
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class LicensePropertyAttribute : Attribute
    {
        /// <summary>
        /// プロパティ名
        /// </summary>
        public string Name;
        /// <summary>
        /// プロパティのタイプ
        /// </summary>
        public PropertyType PropertyType;
        /// <summary>
        /// プロパティの必須フラグ
        /// </summary>
        public bool IsRequired = true;
        /// <summary>
        /// プロパティが追加されたVersion
        /// </summary>
        public string Version;

        public LicensePropertyAttribute(string version, PropertyType propType)
        {
            // TEXT becomes INFORMATION, NUMBER becomes LIMITATION and FLAG becomes PERMISSION; any
            // other kind is kept as given.
            PropertyType = propType == PropertyType.TEXT ? PropertyType.INFORMATION
                : propType == PropertyType.NUMBER ? PropertyType.LIMITATION
                : propType == PropertyType.FLAG ? PropertyType.PERMISSION : propType;
            Version = version;
        }

        /// <summary>
        /// Defaults the kind to INFORMATION; neither constructor sets Name, so it must be supplied
        /// as a named argument.
        /// </summary>
        public LicensePropertyAttribute(string version)
            : this(version, PropertyType.INFORMATION)
        {
        }
    }
}
