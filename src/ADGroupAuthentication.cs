/*
 * Carries out the IPanelUser hook against Active Directory through ADManager. Settings name a
 * domain controller, an admin account, a password and a root OU. AuthenticateUser binds with the
 * user's own credentials and returns that user's group names, while AddUser and DeleteUser create
 * or remove a security group named after the user under the root OU. When DomainController holds a
 * comma-separated list, the controllers are tried in order until one succeeds. Each operation
 * builds a fresh ADManager into the shared _adManager field, and the error code is read back from
 * whichever manager was built last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using BRARENEX.Common.Hooks.Interfaces;

namespace BRARENEX.Authentication
{
    public class ADGroupAuthentication : IPanelUser
    {
        /// <summary>
        /// Replaced on every call, so after a multi-controller loop it holds the last controller
        /// tried, and ErrorAD is read from that one.
        /// </summary>
        private ADManager _adManager;
        public ADGroupAuthentication()
        {

        }

        /// <summary>
        /// Unlike the other methods, this reads the settings packet as one JSON object rather than
        /// an array.
        /// </summary>
        public bool VarifySettings(string settingsInputPacket, out string errorCode)
        {
            string errCode = string.Empty;
            bool bResult = false;
            try
            {
                JObject currentSubjectJsonRecord = JObject.Parse(settingsInputPacket);

                // Convert.ToString turns a missing key (null token) into an empty string, so
                // absent settings reach ADManager as "".
                string domainController = Convert.ToString(currentSubjectJsonRecord["DomainController"]);
                string adAdmin = Convert.ToString(currentSubjectJsonRecord["ADAdmin"]);
                string password = Convert.ToString(currentSubjectJsonRecord["Password"]);
                string rootOU = Convert.ToString(currentSubjectJsonRecord["RootOU"]);

                        _adManager = new ADManager(domainController, rootOU, adAdmin, password);
                        // Connects with the admin credentials from the settings, not with any
                        // user's, and the error code is taken from ErrorAD whether the connect
                        // succeeded or not.
                        bResult = _adManager.Connect();
                        errCode = _adManager.ErrorAD;
            }
            catch
            {
                // Any exception, such as malformed JSON or a failing constructor or connect,
                // returns false with this fixed code instead of an ADManager error.
                errCode = "92900210";
                bResult = false;
            }

            errorCode = errCode;
            return bResult;
        }

        public List<string> AuthenticateUser(string settingsInputPacket, string userName, string userPassword, out bool isSuccess)
        {
            string domainController = "";
            string adAdmin=""; 
            string password="";
            string rootOU = "";

            List<string> userAllGroups = new List<string>();
            try
            {
                        // The settings are expected double-encoded: the packet is a JSON string
                        // whose content is array text, so the first deserialize unwraps the string
                        // and JArray.Parse reads the array inside it.
                        dynamic settingsPacket = JsonConvert.DeserializeObject(settingsInputPacket);
                        JArray inputFields = JArray.Parse(settingsPacket);

                        // Keys may be spread over several objects, and a later object overrides an
                        // earlier one. For example,
                        // [{"DomainController":"dc1,dc2"},{"ADAdmin":"svc"}] yields
                        // domainController "dc1,dc2" and adAdmin "svc", while any key never seen
                        // stays "".
                        foreach (JObject currentSubjectJsonRecord in inputFields.Children<JObject>())
                        {
                                if (currentSubjectJsonRecord["DomainController"] != null)
                                {
                                    domainController = currentSubjectJsonRecord["DomainController"].Value<string>();
                                }
                                if (currentSubjectJsonRecord["ADAdmin"] != null)
                                {
                                    adAdmin = currentSubjectJsonRecord["ADAdmin"].Value<string>();
                                }
                                if (currentSubjectJsonRecord["Password"] != null)
                                {
                                    password = currentSubjectJsonRecord["Password"].Value<string>();
                                }
                                if (currentSubjectJsonRecord["RootOU"] != null)
                                {

                                    rootOU = currentSubjectJsonRecord["RootOU"].Value<string>();
                                }
                        }

                        bool isAuthenticated = false;
                        // No trimming is done, so "dc1, dc2" gives " dc2" as the second entry. A
                        // single name or an empty string gives one entry and takes the else
                        // branch.
                        string[] domainControllerList = domainController.Split(',');

                        if (domainControllerList.Length > 1)
                        {
                            foreach (String dc in domainControllerList)
                            {
                                _adManager = new ADManager(dc, rootOU, adAdmin, password);
                                // The bind uses the user's name and password, so success here is
                                // the actual credential check. The admin credentials only go to
                                // the constructor.
                                isAuthenticated = _adManager.Connect(dc, rootOU, userName, userPassword);
                                if (isAuthenticated)
                                {
                                    // Narrows domainController to the controller that accepted the
                                    // user, so the group lookup below queries that same server. If
                                    // none succeeds, the full list remains but the lookup is
                                    // skipped.
                                    domainController = dc;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            _adManager = new ADManager(domainController, rootOU, adAdmin, password);
                            isAuthenticated = _adManager.Connect(domainController, rootOU, userName, userPassword);
                        }

                        if (isAuthenticated)
                        {
                            // The OU argument is passed as "" and the lookup runs with the admin
                            // credentials.
                            string userGroups = _adManager.GetAllUserGroups(domainController, "", adAdmin, password, userName);
                            // The groups come back pipe-delimited with a trailing pipe. "A|B|"
                            // trims to "A|B" and splits into ["A","B"], and "A|" trims to "A" and
                            // takes the single-entry branch.
                            userGroups = userGroups.TrimEnd('|');
                            if (userGroups.Contains("|"))
                            {
                                foreach (string grp in userGroups.Split('|'))
                                {
                                    userAllGroups.Add(grp);
                                }
                                
                            }
                            else
                            {
                                // With no pipe left, the whole string is one entry, so an empty
                                // string is also added as one entry.
                                userAllGroups.Add(userGroups);
                            }
                            
                        }
            }
            catch
            {
            }

            // All exceptions are swallowed above, so any failure shows up only as an empty list
            // and isSuccess false.
            isSuccess = userAllGroups.Count > 0;
            return userAllGroups;
        }

        public bool AddUser(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            // This default is what the caller receives if an exception is thrown, because the
            // catch leaves errCode unchanged.
            string errCode = "92900240";
            bool bResult = false;
            try
            {
                            string domainController = "";
                            string adAdmin = "";
                            string password = "";
                            string rootOU = "";

                            dynamic settingsPacket = JsonConvert.DeserializeObject(settingsInputPacket);
                            JArray inputFields = JArray.Parse(settingsPacket);

                            // Same settings layout and override rule as in AuthenticateUser.
                            foreach (JObject settingsRecord in inputFields.Children<JObject>())
                            {
                                if (settingsRecord["DomainController"] != null)
                                {
                                    domainController = settingsRecord["DomainController"].Value<string>();
                                }
                                if (settingsRecord["ADAdmin"] != null)
                                {
                                    adAdmin = settingsRecord["ADAdmin"].Value<string>();
                                }
                                if (settingsRecord["Password"] != null)
                                {
                                    password = settingsRecord["Password"].Value<string>();
                                }
                                if (settingsRecord["RootOU"] != null)
                                {
                                    rootOU = settingsRecord["RootOU"].Value<string>();
                                }
                            }

                            // The action packet is a single JSON object, and a missing UserName
                            // becomes "".
                            JObject currentSubjectJsonRecord = JObject.Parse(actionInputPacket);
                            string userName = Convert.ToString(currentSubjectJsonRecord["UserName"]);

                            string[] domainControllerList = domainController.Split(',');

                            if (domainControllerList.Length > 1)
                            {
                                foreach (String dc in domainControllerList)
                                {
                                    _adManager = new ADManager(dc, rootOU, adAdmin, password);
                                    // The group is named after the user and created under rootOU.
                                    // The loop stops at the first controller that creates it.
                                    if (_adManager.CreateSecurityGroup(userName, rootOU))
                                    {
                                        bResult = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                _adManager = new ADManager(domainController, rootOU, adAdmin, password);
                                bResult = _adManager.CreateSecurityGroup(userName, rootOU);
                            }

                            // On failure the error comes from ErrorAD of the last manager built,
                            // which in the loop is the last controller tried.
                            if (bResult)
                            {
                                errCode = "92900241";
                            }
                            else
                            {
                                errCode = _adManager.ErrorAD;
                            }
            }
            catch
            {
                bResult = false;
            }
            errorCode = errCode;
            return bResult;
        }

        public bool UpdateUserProfile(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            errorCode = "";
            return true;
        }

        public bool DeleteUser(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            // Returned unchanged when an exception is thrown, since the catch does not touch
            // errCode.
            string errCode = "92900220";
            bool bResult = false;
            try
            {
                string domainController = "";
                string adAdmin = "";
                string password = "";
                string rootOU = "";

                    dynamic settingsPacket = JsonConvert.DeserializeObject(settingsInputPacket);
                    JArray inputFields = JArray.Parse(settingsPacket);

                    // Same settings layout and override rule as in AuthenticateUser.
                    foreach (JObject settingsRecord in inputFields.Children<JObject>())
                    {
                        if (settingsRecord["DomainController"] != null)
                        {
                            domainController = settingsRecord["DomainController"].Value<string>();
                        }
                        if (settingsRecord["ADAdmin"] != null)
                        {
                            adAdmin = settingsRecord["ADAdmin"].Value<string>();
                        }
                        if (settingsRecord["Password"] != null)
                        {
                            password = settingsRecord["Password"].Value<string>();
                        }
                        if (settingsRecord["RootOU"] != null)
                        {
                            rootOU = settingsRecord["RootOU"].Value<string>();
                        }
                    }

                    JObject currentSubjectJsonRecord = JObject.Parse(actionInputPacket);
                    // The action packet is a single JSON object, and a missing UserName becomes
                    // "".
                    string userName = Convert.ToString(currentSubjectJsonRecord["UserName"]);

                    string[] domainControllerList = domainController.Split(',');

                    if (domainControllerList.Length > 1)
                    {
                        string adGroup = "";
                        foreach (String dc in domainControllerList)
                        {
                            _adManager = new ADManager(dc, rootOU, adAdmin, password);
                            // Resolves the distinguished name of the group named after the user
                            // under rootOU on this controller, then deletes it. The loop continues
                            // to the next controller only if the delete fails.
                            adGroup = _adManager.GetObjectDN(ADManager.objectClass.GROUP, userName, rootOU);
                            bResult = _adManager.DeleteObject(adGroup);

                            if (bResult)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        _adManager = new ADManager(domainController, rootOU, adAdmin, password);
                        string adGroup = _adManager.GetObjectDN(ADManager.objectClass.GROUP, userName, rootOU);

                        bResult = _adManager.DeleteObject(adGroup);
                    }

                    // On success the fixed success code is returned; otherwise it is ErrorAD from
                    // whichever manager ran last.
                    errCode = (!bResult) ? _adManager.ErrorAD : "92900221";
            }
            catch
            {
                bResult = false;
            }
            errorCode = errCode;
            return bResult;
        }

        public bool UpdateUserPassword(string settingsInputPacket , string actionInputPacket, out string errorCode)
        {
            errorCode = "";
            return true;
        }

        public bool DisableUser(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            errorCode = "";
            return true;
        }

        public bool EnableUser(string settingsInputPacket, string actionInputPacket, out string errorCode)
        {
            errorCode = "";
            return true;
        }
    }
}
