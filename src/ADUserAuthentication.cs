using BRARENEX.Common.Hooks.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace BRARENEX.Authentication
{
    public partial class ADUserAuthentication : IPanelUser
    {
        ADManager _adManager;

        public ADUserAuthentication()
        {
        }

        public bool VarifySettings(string settingsInputPacket, out string errorCode)
        {
            string _errorCode = string.Empty;
            bool isSucceeded = false;
            try
            {
                // Here the packet must be a single JSON object whose properties are read directly.
                dynamic obj = Newtonsoft.Json.Linq.JObject.Parse(settingsInputPacket);
                _adManager = new ADManager(Convert.ToString(obj.DomainController), Convert.ToString(obj.RootOU), Convert.ToString(obj.ADAdmin), Convert.ToString(obj.Password));
                isSucceeded = _adManager.Connect();
                // The manager's error code is returned even when Connect succeeds.
                _errorCode = _adManager.ErrorAD;
            }
            catch
            {
                // Any parse or connection exception reports this fixed code and failure.
                _errorCode = "92900210";
                isSucceeded = false;
            }
            errorCode = _errorCode;
            return isSucceeded;
        }

        public List<string> AuthenticateUser(string settingsInputPacket, string userName, string userPassword, out bool isSuccess)
        {
            isSuccess = false;
            try
            {
                    string domainController = "";
                    string adAdmin = "";
                    string password = "";
                    string rootOU = "";

                    dynamic json = JsonConvert.DeserializeObject(settingsInputPacket);
                    // The packet is deserialized once and the result parsed again as an array, so
                    // the array text is expected to arrive wrapped in a JSON string. This differs
                    // from VarifySettings, which takes a plain object.
                    foreach (Newtonsoft.Json.Linq.JObject child in ((Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.Linq.JArray.Parse(json)).Children<Newtonsoft.Json.Linq.JObject>())
                    {
                        if (child["DomainController"] != null)
                        {
                            domainController = child["DomainController"].Value<string>();
                        }
                        if (child["ADAdmin"] != null)
                        {
                            adAdmin = child["ADAdmin"].Value<string>();
                        }
                        if (child["Password"] != null)
                        {
                            password = child["Password"].Value<string>();
                        }
                        if (child["RootOU"] != null)
                        {
                            rootOU = child["RootOU"].Value<string>();
                        }
                    }

                    string[] domainControllers = domainController.Split(',');
                    // With no comma, including an empty value, Split gives one element and the
                    // single-server branch runs.
                    if (domainControllers.Length > 1)
                    {
                        foreach (string controller in domainControllers)
                        {
                            _adManager = new ADManager(controller, rootOU, adAdmin, password);
                            // Servers are tried in list order. isSuccess holds the last attempt's
                            // result, so it stays false unless some server accepts the user.
                            isSuccess = _adManager.Connect(controller, rootOU, userName, userPassword);
                            if (isSuccess)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        _adManager = new ADManager(domainController, rootOU, adAdmin, password);
                        isSuccess = _adManager.Connect(domainController, rootOU, userName, userPassword);
                    }
                }
            catch
            {
            }

            return null;
        }
    }
}
