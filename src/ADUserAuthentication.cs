/*
 * Handles a user directory behind the IPanelUser interface by parsing JSON settings and action
 * packets and handing the values to ADManager. Each public method builds its own ADManager from
 * the settings and stores it in the shared _adManager field, so no call depends on an earlier one.
 * Results go back as a bool plus an out error code, and exceptions are caught instead of escaping
 * to the caller.
 */
using BRARENEX.Common.Hooks.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace BRARENEX.Authentication
{
    public partial class ADUserAuthentication : IPanelUser
    {
        /// <summary>
        /// Replaced on every call and on every controller tried, so it holds the manager used last;
        /// AddUser reads its ErrorAD for that reason.
        /// </summary>
        ADManager _adManager;

        /// <summary>
        /// Does nothing, so _adManager stays null until a method creates one.
        /// </summary>
        public ADUserAuthentication()
        {
        }

        public bool VarifySettings(string settingsInputPacket, out string errorCode)
        {
            string errCode = string.Empty;
            bool isSucceeded = false;
            try
            {
                // Here settings are one flat JSON object, unlike the array form read by
                // AuthenticateUser and AddUser.
                dynamic obj = JObject.Parse(settingsInputPacket);
                _adManager = new ADManager(Convert.ToString(obj.DomainController), Convert.ToString(obj.RootOU), Convert.ToString(obj.ADAdmin), Convert.ToString(obj.Password));
                isSucceeded = _adManager.Connect();
                // Taken even when Connect succeeds, so the code reflects whatever ADManager
                // reports.
                errCode = _adManager.ErrorAD;
            }
            catch
            {
                // Any exception, including malformed JSON or a missing property, ends up here with
                // this fixed code.
                errCode = "92900210";
                isSucceeded = false;
            }
            errorCode = errCode;
            return isSucceeded;
        }

        /// <summary>
        /// Always returns null; the caller learns the outcome only through isSuccess.
        /// </summary>
        public List<string> AuthenticateUser(string settingsInputPacket, string userName, string userPassword, out bool isSuccess)
        {
            isSuccess = false;
            try
            {
                    string domainController = "";
                    string adAdmin = "";
                    string password = "";
                    string rootOU = "";

                    // The packet is decoded twice: it is deserialized, then that result is parsed
                    // as an array of objects.
                    dynamic json = JsonConvert.DeserializeObject(settingsInputPacket);
                    // Keys may sit in separate objects; a key seen again overwrites the earlier
                    // value, and a key never seen stays empty.
                    foreach (JObject child in ((JArray)JArray.Parse(json)).Children<JObject>())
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

                    // "dc1,dc2" gives two entries tried in order until one Connect returns true; a
                    // value without commas, even an empty one, gives one entry and takes the else
                    // branch.
                    string[] domainControllers = domainController.Split(',');
                    if (domainControllers.Length > 1)
                    {
                        foreach (string controller in domainControllers)
                        {
                            _adManager = new ADManager(controller, rootOU, adAdmin, password);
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

        public bool AddUser(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            // Kept as the result only when an exception skips the assignment below.
            string retVal = "92900240";
            bool success = false;

            try
            {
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
                dynamic uPassWord = Convert.ToString(actionList.UserPassword);

                // The same comma rule as in AuthenticateUser decides between trying each
                // controller and a single attempt.
                string[] arDc = dcString.Split(',');
                if (arDc.Length > 1)
                {
                    foreach (string dcName in arDc)
                    {
                        _adManager = new ADManager(dcName, rootOU, adAdmin, password);

                        success = _adManager.CreateUserAccount(uName, rootOU, uPassWord);

                        // Stop at the first controller that creates the account.
                        if (success)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    _adManager = new ADManager(dcString, rootOU, adAdmin, password);

                    success = _adManager.CreateUserAccount(uName, rootOU, uPassWord);
                }

                // On failure this is the error from the last controller tried; on success a fixed
                // code replaces it.
                retVal = success == false ? _adManager.ErrorAD : "92900241";
            }
            catch (Exception)
            {
                success = false;
            }

            errorCode = retVal;
            return success;
        }

        public bool UpdateUserProfile(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            // Neither packet is read; the call always reports success with an empty code.
            errorCode = "";
            return true;
        }
    }
}
