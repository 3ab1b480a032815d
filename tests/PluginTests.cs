// Runs each plug-in job through IPanelUser against the stand-in domain controller
// (stubs/start-dc.sh), which must be running, with LDAPTLS_REQCERT=never in the environment.
using System;
using BRARENEX.Authentication;
using BRARENEX.Common.Hooks.Interfaces;
using Newtonsoft.Json;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own plug-ins, errorCode and
/// account name.
/// </summary>
public class PluginTests
{
    const string Dc = "localhost";
    const string RootOU = "OU=Panel,DC=example,DC=test";
    const string AdminPassword = "Panel#Admin1";

    readonly IPanelUser users = new ADUserAuthentication();
    readonly IPanelUser groups = new ADGroupAuthentication();
    /// <summary>
    /// A fresh name, t followed by ten hex digits, keeps the accounts and groups of one test apart
    /// from those of the other tests.
    /// </summary>
    readonly string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
    string errorCode;

    /// <summary>
    /// The flat settings object that VarifySettings takes directly.
    /// </summary>
    static string Verify(string dc, string password) =>
        JsonConvert.SerializeObject(new { DomainController = dc, ADAdmin = "Administrator", Password = password, RootOU });

    /// <summary>
    /// The job methods take the settings in another form: the object is wrapped in a one-element
    /// array and serialized, and that JSON text is serialized again, so the packet is a JSON string
    /// literal whose content is [{...}]. A comma list in dc passes through as one DomainController
    /// value.
    /// </summary>
    static string Settings(string dc = Dc) =>
        JsonConvert.SerializeObject(JsonConvert.SerializeObject(new[] { JsonConvert.DeserializeObject(Verify(dc, AdminPassword)) }));

    /// <summary>
    /// A missing password is written as UserPassword null.
    /// </summary>
    static string Action(string userName, string password = null) =>
        JsonConvert.SerializeObject(new { UserName = userName, UserPassword = password });

    /// <summary>
    /// Signs in through the user plug-in under this test's name; the group list is not checked.
    /// </summary>
    bool SignsIn(string password, string dc = Dc)
    {
        users.AuthenticateUser(Settings(dc), name, password, out bool isSuccess);
        return isSuccess;
    }

    /// <summary>
    /// Passing errorCode as the assert message shows the plug-in's error text when the add fails.
    /// </summary>
    void AddAccount(string password = "Pw#first1")
    {
        Assert.True(users.AddUser(Settings(), Action(name, password), out errorCode), errorCode);
        Assert.Equal("92900241", errorCode);
    }

    /// <summary>
    /// Reads the directory directly through ADManager; the empty string means the group was not
    /// found.
    /// </summary>
    string GroupDN() => new ADManager(Dc, RootOU, "Administrator", AdminPassword).GetObjectDN(ADManager.objectClass.GROUP, name, RootOU);

    [Fact]
    public void UserVarifySettings()
    {
        Assert.True(users.VarifySettings(Verify(Dc, AdminPassword), out errorCode));
        Assert.Equal("", errorCode);
    }

    [Fact]
    public void UserAuthenticateUser()
    {
        AddAccount();
        Assert.True(SignsIn("Pw#first1"));
        Assert.False(SignsIn("Pw#wrong1"));
    }

    [Fact]
    public void UserAddUser()
    {
        // The account must not exist before it is added.
        Assert.False(SignsIn("Pw#first1"));
        AddAccount();
        Assert.True(SignsIn("Pw#first1"));
    }

    [Fact]
    public void UserDeleteUser()
    {
        AddAccount();
        Assert.True(users.DeleteUser(Settings(), Action(name), out errorCode), errorCode);
        Assert.Equal("92900221", errorCode);
        Assert.False(SignsIn("Pw#first1"));
    }

    [Fact]
    public void UserUpdateUserPassword()
    {
        AddAccount();
        Assert.True(users.UpdateUserPassword(Settings(), Action(name, "Pw#second2"), out errorCode), errorCode);
        Assert.Equal("92900561", errorCode);
        Assert.True(SignsIn("Pw#second2"));
        // The old password must stop working after the change.
        Assert.False(SignsIn("Pw#first1"));
    }

    [Fact]
    public void UserDisableUser()
    {
        AddAccount();
        Assert.True(users.DisableUser(Settings(), Action(name), out errorCode), errorCode);
        Assert.Equal("92900571", errorCode);
        Assert.False(SignsIn("Pw#first1"));
    }

    [Fact]
    public void UserEnableUser()
    {
        AddAccount();
        // The account is disabled first so that the enable has something to undo.
        Assert.True(users.DisableUser(Settings(), Action(name), out errorCode), errorCode);
        Assert.True(users.EnableUser(Settings(), Action(name), out errorCode), errorCode);
        Assert.Equal("92900581", errorCode);
        Assert.True(SignsIn("Pw#first1"));
    }

    [Fact]
    public void UserUpdateUserProfile()
    {
        // The name was never added, yet the call succeeds with an empty code.
        Assert.True(users.UpdateUserProfile(Settings(), Action(name), out errorCode));
        Assert.Equal("", errorCode);
    }

    [Fact]
    public void GroupVarifySettings()
    {
        Assert.True(groups.VarifySettings(Verify(Dc, AdminPassword), out errorCode));
        Assert.Equal("", errorCode);
    }

    [Fact]
    public void GroupAuthenticateUserReturnsTheUsersGroups()
    {
        // carol, a member of Admins, is seeded by stubs/start-dc.sh.
        Assert.Equal(new[] { "Admins" }, groups.AuthenticateUser(Settings(), "carol", "Carol#123", out bool isSuccess));
        Assert.True(isSuccess);
        // A DOMAIN\name sign-in is accepted and yields the same groups.
        Assert.Equal(new[] { "Admins" }, groups.AuthenticateUser(Settings(), "EXAMPLE\\carol", "Carol#123", out isSuccess));
        Assert.Empty(groups.AuthenticateUser(Settings(), "carol", "Pw#wrong1", out isSuccess));
        Assert.False(isSuccess);
    }

    [Fact]
    public void GroupAddUser()
    {
        Assert.True(groups.AddUser(Settings(), Action(name), out errorCode), errorCode);
        Assert.Equal("92900241", errorCode);
        Assert.Equal("CN=" + name + "," + RootOU, GroupDN());
    }

    [Fact]
    public void GroupDeleteUser()
    {
        Assert.True(groups.AddUser(Settings(), Action(name), out errorCode), errorCode);
        Assert.True(groups.DeleteUser(Settings(), Action(name), out errorCode), errorCode);
        Assert.Equal("92900221", errorCode);
        // After the delete the look-up fails, so GroupDN returns the empty string.
        Assert.Equal("", GroupDN());
    }

    [Fact]
    public void GroupAcceptsTheOtherJobsWithoutChange()
    {
        // None of these jobs needs the name to exist; the group plug-in returns true for each.
        Assert.True(groups.UpdateUserProfile(Settings(), Action(name), out errorCode));
        Assert.True(groups.UpdateUserPassword(Settings(), Action(name, "Pw#second2"), out errorCode));
        Assert.True(groups.DisableUser(Settings(), Action(name), out errorCode));
        Assert.True(groups.EnableUser(Settings(), Action(name), out errorCode));
        Assert.Equal("", errorCode);
    }

    [Fact]
    public void VarifySettingsFailures()
    {
        foreach (IPanelUser plugin in new[] { users, groups })
        {
            // A wrong admin password fails at the bind, and the message is expected to mention
            // credentials.
            Assert.False(plugin.VarifySettings(Verify(Dc, "Pw#wrong1"), out errorCode));
            Assert.Contains("credential", errorCode);
            // Text that is not JSON gives a fixed code instead of a server message.
            Assert.False(plugin.VarifySettings("not json", out errorCode));
            Assert.Equal("92900210", errorCode);
        }
    }

    [Fact]
    public void ControllerListFallsOverToTheNextController()
    {
        AddAccount();
        // An unresolvable controller alone fails; putting it first in a comma list with the test
        // controller succeeds, for both sign-in and an admin job.
        Assert.False(SignsIn("Pw#first1", "nodc.invalid"));
        Assert.True(SignsIn("Pw#first1", "nodc.invalid," + Dc));
        Assert.True(users.DisableUser(Settings("nodc.invalid," + Dc), Action(name), out errorCode), errorCode);
    }

    [Fact]
    public void DeleteUnknownUserFailsWithTheLookUpError()
    {
        // No account was made, so the delete fails with Find's not-found message passed through
        // from ADManager.
        Assert.False(users.DeleteUser(Settings(), Action(name), out errorCode));
        Assert.Equal("'" + name + "' was not found under '" + RootOU + "'.", errorCode);
        Assert.False(groups.DeleteUser(Settings(), Action(name), out errorCode));
        Assert.Contains("not found", errorCode);
    }
}
