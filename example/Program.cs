// Plays the hosting panel's part: loads one plug-in as IPanelUser and calls one of its methods
// with the packets given on the command line, then prints what comes back.
using System;
using System.Collections.Generic;
using BRARENEX.Authentication;
using BRARENEX.Common.Hooks.Interfaces;

class Program
{
    static int Main(string[] args)
    {
        // Fewer than three arguments, or an unknown plug-in name, leaves plugin null, which sends
        // the run to the usage text below.
        IPanelUser plugin = args.Length < 3 ? null
            : args[0] == "ADUserAuthentication" ? new ADUserAuthentication()
            : args[0] == "ADGroupAuthentication" ? (IPanelUser)new ADGroupAuthentication()
            : null;
        string errorCode = null;
        bool result;
        // The key pairs the method name with the argument count, so a job given the wrong number
        // of packets misses every case; for example AddUser SETTINGS ACTION gives four arguments
        // and the key AddUser/4, while a null plugin gives the empty key and the default case.
        switch (plugin == null ? "" : args[1] + "/" + args.Length)
        {
            case "VarifySettings/3": result = plugin.VarifySettings(args[2], out errorCode); break;
            // This job returns from here because it reports a success flag and a group list rather
            // than result and errorCode.
            case "AuthenticateUser/5":
                List<string> groups = plugin.AuthenticateUser(args[2], args[3], args[4], out result);
                Console.WriteLine("isSuccess: " + result);
                // A null group list prints no group lines.
                foreach (string group in groups ?? new List<string>())
                {
                    Console.WriteLine("group: " + group);
                }
                return 0;
            case "AddUser/4": result = plugin.AddUser(args[2], args[3], out errorCode); break;
            case "UpdateUserProfile/4": result = plugin.UpdateUserProfile(args[2], args[3], out errorCode); break;
            case "DeleteUser/4": result = plugin.DeleteUser(args[2], args[3], out errorCode); break;
            case "UpdateUserPassword/4": result = plugin.UpdateUserPassword(args[2], args[3], out errorCode); break;
            case "DisableUser/4": result = plugin.DisableUser(args[2], args[3], out errorCode); break;
            case "EnableUser/4": result = plugin.EnableUser(args[2], args[3], out errorCode); break;
            default:
                Console.Error.WriteLine("usage: Example ADUserAuthentication|ADGroupAuthentication VarifySettings SETTINGS"
                    + " | AuthenticateUser SETTINGS USER PASSWORD | AddUser|UpdateUserProfile|DeleteUser|UpdateUserPassword|DisableUser|EnableUser SETTINGS ACTION");
                // Exit code 2 marks bad usage; a job that runs but returns false still exits with
                // 0.
                return 2;
        }
        Console.WriteLine("result: " + result);
        Console.WriteLine("errorCode: " + errorCode);
        return 0;
    }
}
