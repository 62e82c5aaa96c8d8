/*
 * Exposes a property-change source to remote clients: GetValues replies with every public
 * property, SetValue writes one property, and each property change is pushed to connections
 * registered for the PropertyChanged event. Values go through reflection and are JSON-encoded
 * twice, once as the value and again inside the package.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace WsObjSys
{
    public abstract class WsObjServiceProxyProperty: WsObjServiceProxy
    {

        INotifyPropertyChanged sender;

        public WsObjServiceProxyProperty(string objName, IWsObjSys objSys, INotifyPropertyChanged sender) : base(objName, objSys)
        {
            this.sender = sender;
            RecFuncs.Add("GetValues", GetValues);
            RecFuncs.Add("SetValue", SetValue);
            sender.PropertyChanged += Sender_PropertyChanged;
        }

        /// <summary>
        /// Here sender is the event's own argument, shadowing the field; nothing is built unless
        /// some connection registered PropertyChanged.
        /// </summary>
        private void Sender_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsEventRegisterExist("PropertyChanged"))
                return;

            var type = sender.GetType();
            // Any exception from reflection or sending is swallowed, so the setter that raised the
            // event never sees it.
            try
            {
                var pi = type.GetProperty(e.PropertyName);
                object value = pi.GetValue(sender);

                // For an int property Count set to 5, Data becomes
                // {"PropertyName":"Count","PropertyValue":"5"}.
                WSJsonPackage package = new WSJsonPackage()
                {
                    Func = "PropertyChanged",
                    Data = Newtonsoft.Json.JsonConvert.SerializeObject(new WSJsonPropertyValue { PropertyName = e.PropertyName, PropertyValue = Newtonsoft.Json.JsonConvert.SerializeObject(value) })
                };
                List<IConn> conns = GetEventRegister("PropertyChanged");
                foreach(var i in conns)
                {
                    CurrObjSys.SendNoReponse(i, package, this);
                }
            }
            catch
            {

            }


        }

        private void GetValues(IConn conn, WSJsonPackage request)
        {
            var type = sender.GetType();
            var pis = type.GetProperties();
            WSJsonGetAllPropertyValue propertyValues = new WSJsonGetAllPropertyValue();
            propertyValues.PropertyValues = new List<WSJsonPropertyValue>();
            // GetProperties returns public properties only, static and instance alike.
            foreach (var pi in pis)
            {
                object value = pi.GetValue(sender);
                propertyValues.PropertyValues.Add(new WSJsonPropertyValue { PropertyName = pi.Name, PropertyValue = Newtonsoft.Json.JsonConvert.SerializeObject(value) });
            }

            // Guid echoes the request's Guid, tying this reply to that request.
            WSJsonPackage package = new WSJsonPackage()
            {
                Guid = request.Guid,
                Func = "GetValues",
                Data = Newtonsoft.Json.JsonConvert.SerializeObject(propertyValues)
            };

            CurrObjSys.SendNoReponse(conn, package, this);
        }

        private void SetValue(IConn conn, WSJsonPackage request)
        {
            var propertyValue = Newtonsoft.Json.JsonConvert.DeserializeObject<WSJsonPropertyValue>(request.Data);

            var type = sender.GetType();

            try
            {
                var pi = type.GetProperty(propertyValue.PropertyName);
                // The inner JSON string is decoded to the property's own type; an unknown name, a
                // type mismatch or a missing setter lands in the catch and leaves the value
                // unchanged.
                object value = Newtonsoft.Json.JsonConvert.DeserializeObject(propertyValue.PropertyValue, pi.PropertyType);
                pi.SetValue(sender, value);
            }
            catch
            {

            }

          
        }
    }
}
