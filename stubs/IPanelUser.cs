// Stand-in for the hosting panel's hook contract, which the panel hands in and which is not here:
// the eight methods that the panel calls on an AD plug-in, as the plug-ins implement them.
using System.Collections.Generic;

namespace BRARENEX.Common.Hooks.Interfaces
{
    public interface IPanelUser
    {
        bool VarifySettings(string settingsInputPacket, out string errorCode);
        List<string> AuthenticateUser(string settingsInputPacket, string userName, string userPassword, out bool isSuccess);
        bool AddUser(string settingsInputPacket, string actionInputPacket, out string errorCode);
        bool UpdateUserProfile(string settingsInputPacket, string actionInputPacket, out string errorCode);
        bool DeleteUser(string settingsInputPacket, string actionInputPacket, out string errorCode);
        bool UpdateUserPassword(string settingsInputPacket, string actionInputPacket, out string errorCode);
        bool DisableUser(string settingsInputPacket, string actionInputPacket, out string errorCode);
        bool EnableUser(string settingsInputPacket, string actionInputPacket, out string errorCode);
    }
}
