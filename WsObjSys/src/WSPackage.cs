/*
 * JSON message shapes: an envelope naming the target object and function, and property name/value
 * pairs whose values are themselves JSON strings.
 */
namespace WsObjSys
{
    public class WSJsonPackage
    {
        public string Guid;
        public string ObjName;
        public string Func;
        public string Data;
    }

    public class WSJsonPropertyValue
    {
        public string PropertyName;
        public string PropertyValue;
    }

    public class WSJsonGetAllPropertyValue
    {
        public System.Collections.Generic.List<WSJsonPropertyValue> PropertyValues;
    }
}
