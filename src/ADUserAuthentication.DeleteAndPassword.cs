/*
 * Deletes a directory user, or sets a user's password, using two JSON packets: a settings packet
 * with the domain controller, admin account, admin password and root OU, and an action packet that
 * names the user. Both methods read the settings the same way. They then build an ADManager for
 * each listed controller and stop at the first one that succeeds. The last ADManager built stays
 * in the shared _adManager field, and its ErrorAD gives the error code on failure. Success returns
 * a fixed code, and a thrown exception leaves the method's starting code in place.
 */
using System;
using BRARENEX.Common.Hooks.Interfaces;
using Autofac.Features.Metadata;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.DirectoryServices;

namespace BRARENEX.Authentication
{
    public partial class ADUserAuthentication : IPanelUser
    {
        public bool DeleteUser(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            // Default error code, which is returned unchanged if any step throws before the result
            // code is chosen.
            string retVal = "92900220";
            bool success = false;

            try
            {
                // read new global setting
                string dcString = "";
                string adAdmin = "";
                string password = "";
                string rootOU = "";
                // The settings packet is deserialized once, and the result is then parsed again as
                // an array.
                dynamic settingsList = JsonConvert.DeserializeObject(settingsInputPacket);

                // Any object in the array may set any of the four keys. If a key appears in
                // several objects the last one wins, and a key that never appears stays an empty
                // string.
                foreach (JObject jobj in ((JArray)JArray.Parse(settingsList)).Children<JObject>())
                {
                    if (jobj["DomainController"] != null)
                    {
                        dcString = jobj["DomainController"].Value<string>();
                    }
                    if (jobj["ADAdmin"] != null)
                    {
                        adAdmin = jobj["ADAdmin"].Value<string>();
                    }
                    if (jobj["Password"] != null)
                    {
                        password = jobj["Password"].Value<string>();
                    }
                    if (jobj["RootOU"] != null)
                    {
                        rootOU = jobj["RootOU"].Value<string>();
                    }
                }

                dynamic actionList = JObject.Parse(actionInputPacket);
                dynamic uName = Convert.ToString(actionList.UserName);
                // Example: "dc1,dc2" splits into two names, so each is tried in turn. A single
                // name, or an empty string, yields one element and takes the else branch.
                string[] arDc = dcString.Split(',');
                if (arDc.Length > 1)
                {
                    foreach (string dcName in arDc)
                    {
                        // A new ADManager replaces the field on each pass, so after the loop the
                        // field holds the last controller tried. Its ErrorAD is the one reported
                        // if no controller succeeded.
                        _adManager = new ADManager(dcName, rootOU, adAdmin, password);

                        // The distinguished name is looked up on the same controller that then
                        // performs the delete.
                        string dN = _adManager.GetObjectDN(ADManager.objectClass.AUTHUSER, uName, rootOU);
                        success = _adManager.DeleteObject(dN);

                        if (success)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    _adManager = new ADManager(dcString, rootOU, adAdmin, password);

                    string dN = _adManager.GetObjectDN(ADManager.objectClass.AUTHUSER, uName, rootOU);
                    success = _adManager.DeleteObject(dN);
                }

                // Failure takes its error text from the last ADManager, and success gets a fixed
                // code.
                retVal = success == false ? _adManager.ErrorAD : "92900221";
            }
            catch (Exception)
            {
                // The exception is discarded, so errorCode keeps the default code set at the top.
                success = false;
            }

            errorCode = retVal;
            return success;
        }

        /// <summary>
        /// Uses the same settings parsing and controller fallback as DeleteUser, but sets the named
        /// user's password instead of deleting the user.
        /// </summary>
        public bool UpdateUserPassword(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            string retVal = "92900630";
            bool success = false;

            try
            {
                // read new global setting
                string dcString = "";
                string adAdmin = "";
                string password = "";
                string rootOU = "";
                dynamic settingsList = JsonConvert.DeserializeObject(settingsInputPacket);

                foreach (JObject jobj in ((JArray)JArray.Parse(settingsList)).Children<JObject>())
                {
                    if (jobj["DomainController"] != null)
                    {
                        dcString = jobj["DomainController"].Value<string>();
                    }
                    if (jobj["ADAdmin"] != null)
                    {
                        adAdmin = jobj["ADAdmin"].Value<string>();
                    }
                    if (jobj["Password"] != null)
                    {
                        password = jobj["Password"].Value<string>();
                    }
                    if (jobj["RootOU"] != null)
                    {
                        rootOU = jobj["RootOU"].Value<string>();
                    }
                }

                dynamic actionList = JObject.Parse(actionInputPacket);
                dynamic uName = Convert.ToString(actionList.UserName);
                // UserPassword is the new password for the target user, separate from the admin
                // Password read from the settings.
                dynamic uPassWord = Convert.ToString(actionList.UserPassword);

                string[] arDc = dcString.Split(',');
                if (arDc.Length > 1)
                {
                    foreach (string dcName in arDc)
                    {
                        _adManager = new ADManager(dcName, rootOU, adAdmin, password);

                        // SetUserPassword receives the user name and rootOU directly, so no
                        // separate DN lookup happens here.
                        success = _adManager.SetUserPassword(uName, rootOU, uPassWord, ADManager.objectClass.AUTHUSER);

                        if (success)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    _adManager = new ADManager(dcString, rootOU, adAdmin, password);

                    success = _adManager.SetUserPassword(uName, rootOU, uPassWord, ADManager.objectClass.AUTHUSER);
                }

                // On failure the code comes from the last ADManager tried, and on success from a
                // fixed password-change code.
                retVal = success == false ? _adManager.ErrorAD : "92900561";
            }
            catch (Exception)
            {
                success = false;
            }

            errorCode = retVal;
            return success;
        }
    }
}
