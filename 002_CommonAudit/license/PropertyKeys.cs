/*
 * Lists the property names a license can hold; each enum member's name is used as a string, so
 * renaming a member changes the name looked up.
 */
namespace Common.license
{
    /// <summary>
    /// ライセンスXMLのプロパティ名（名前そのものがXMLの name 属性）
    /// </summary>
    public static class PropertyKeys
    {
        public enum Info
        {
            NODE_ID,
            SID_NODE_ID,
            PRODUCT_NUMBER,
            PRODUCT_CODE,
            VALIDITY,
            STATUS_SAVE_TIME,
            LICENSE_START_DATE,
            LICENSE_END_DATE
        }
    }
}
