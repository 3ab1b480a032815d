/*
 * Disables or enables an Active Directory user from two JSON packets: a settings packet with
 * connection details and an action packet naming the user. Each method reads the settings, takes
 * the user name, then hands the work to an ADManager, which it stores in the shared _adManager
 * field. When the controller setting holds several comma-separated entries, they are tried in
 * order until one call succeeds. Each method returns success and reports a code through errorCode.
 * An exception yields false with the code set at its start.
 */
using System;
using Newtonsoft.Json.Linq;
using System.DirectoryServices;
using Newtonsoft.Json;
using BRARENEX.Common.Hooks.Interfaces;

namespace BRARENEX.Authentication
{
    public partial class ADUserAuthentication : IPanelUser
    {
        #region Public Methods

        public bool DisableUser(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            // Starting code, returned unchanged when anything fails before the final assignment,
            // such as either packet failing to parse.
            errorCode = "92900640";
            var result = false;
            try
            {
                var adDomainController = "";
                var adAdmin = "";
                var adPassword = "";
                var adRootOU = "";
                // The packet is deserialized once and the result parsed again as an array, so it
                // is expected to be a JSON-encoded string whose content is an array of objects.
                dynamic jSonResult = JsonConvert.DeserializeObject(settingsInputPacket);
                // Settings keys may sit in separate objects. When a key appears in more than one
                // object, the last one wins, and a key that never appears stays empty.
                foreach (var jSonItem in ((JArray)JArray.Parse(jSonResult)).Children<JObject>())
                {
                    if (jSonItem["DomainController"] != null)
                    {
                        adDomainController = jSonItem["DomainController"].Value<string>();
                    }

                    if (jSonItem["ADAdmin"] != null)
                    {
                        adAdmin = jSonItem["ADAdmin"].Value<string>();
                    }

                    if (jSonItem["Password"] != null)
                    {
                        adPassword = jSonItem["Password"].Value<string>();
                    }

                    if (jSonItem["RootOU"] != null)
                    {
                        adRootOU = jSonItem["RootOU"].Value<string>();
                    }
                }
                dynamic actionResult = JObject.Parse(actionInputPacket);
                var username = Convert.ToString(actionResult.UserName);

                // For example, "dc1,dc2" gives two entries tried in that order. A single name or
                // an empty setting gives one entry and takes the else branch.
                var DCIPArray = adDomainController.Split(',');
                if (DCIPArray.Length > 1)
                {
                    foreach (string domaincontroller in DCIPArray)
                    {
                        // Each attempt replaces _adManager, so after a failed loop it holds the
                        // last controller tried, and that controller's ErrorAD is what gets
                        // reported.
                        _adManager = new ADManager(domaincontroller, adRootOU, adAdmin, adPassword);
                        result = _adManager.DisableUserAccount(username, adRootOU, ADManager.objectClass.AUTHUSER);
                        if (result)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    _adManager = new ADManager(adDomainController, adRootOU, adAdmin, adPassword);
                    result = _adManager.DisableUserAccount(username, adRootOU, ADManager.objectClass.AUTHUSER);
                }

                // On success the fixed success code is returned. Otherwise it is the error text
                // kept by the ADManager used last.
                errorCode = !result ? _adManager.ErrorAD : "92900571";
            }
            catch
            {
                result = false;
            }
            return result;
        }

        public bool EnableUser(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            // Starting code for enabling, kept when parsing or the directory work throws before
            // the final assignment.
            errorCode = "92900650";
            var result = false;
            try
            {
                var adDomainController = "";
                var adAdmin = "";
                var adPassword = "";
                var adRootOU = "";
                dynamic jSonResult = JsonConvert.DeserializeObject(settingsInputPacket);
                foreach (var jSonItem in ((JArray)JArray.Parse(jSonResult)).Children<JObject>())
                {
                    if (jSonItem["DomainController"] != null)
                    {
                        adDomainController = jSonItem["DomainController"].Value<string>();
                    }

                    if (jSonItem["ADAdmin"] != null)
                    {
                        adAdmin = jSonItem["ADAdmin"].Value<string>();
                    }

                    if (jSonItem["Password"] != null)
                    {
                        adPassword = jSonItem["Password"].Value<string>();
                    }

                    if (jSonItem["RootOU"] != null)
                    {
                        adRootOU = jSonItem["RootOU"].Value<string>();
                    }
                }
                dynamic actionResult = JObject.Parse(actionInputPacket);
                var username = Convert.ToString(actionResult.UserName);

                // Same controller handling as in DisableUser: the entries are tried in order and
                // the loop stops at the first one that enables the account.
                var DCIPArray = adDomainController.Split(',');
                if (DCIPArray.Length > 1)
                {
                    foreach (string domaincontroller in DCIPArray)
                    {
                        _adManager = new ADManager(domaincontroller, adRootOU, adAdmin, adPassword);
                        result = _adManager.EnableUserAccount(username, adRootOU, ADManager.objectClass.AUTHUSER);
                        if (result)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    _adManager = new ADManager(adDomainController, adRootOU, adAdmin, adPassword);
                    result = _adManager.EnableUserAccount(username, adRootOU, ADManager.objectClass.AUTHUSER);
                }

                // On failure the code comes from the ADManager built last, which may not be the
                // first controller listed.
                errorCode = !result ? _adManager.ErrorAD : "92900581";
            }
            catch
            {
                // The exception itself is dropped; callers see only false and the starting error
                // code.
                result = false;
            }
            return result;
        }

        #endregion Public Methods
    }
}
