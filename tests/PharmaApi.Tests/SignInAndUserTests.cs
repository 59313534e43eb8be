/*
 * Integration tests that drive the pharma API over HTTP through a shared ApiFixture and check the
 * JSON messages it returns. They cover sign-in with password and four hardware keys, creating and
 * updating application users, custom roles built from action ids, and how those ids gate endpoints
 * for a caller's token. Calls given no token are expected to pass every permission check, while
 * tokens from freshly created users show what each role or custom role grants. Names and emails
 * come from ApiFixture.Unique or GUIDs, so repeated runs against the same database don't collide.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PharmaCommon.Models.User;

namespace PharmaApi.Tests;

/// <summary>
/// The xUnit collection "api" gives every class in it one ApiFixture instance, and classes in the
/// same collection don't run in parallel with each other.
/// </summary>
[Collection("api")]
public class SignInAndUserTests
{
    private readonly ApiFixture api;

    public SignInAndUserTests(ApiFixture api) => this.api = api;

    /// <summary>
    /// Posts with an explicit empty token, so the login request carries no caller credentials. The
    /// keys array is read in the order motherboard, BIOS, processor, hard drive, and must have at
    /// least four entries.
    /// </summary>
    private Task<JObject> Login(string email, string password, string[] keys) =>
        api.Post("ApplicationUser/Login", new { Email = email, Password = password, MotherboardKey = keys[0], BiosKey = keys[1], ProcessorKey = keys[2], HardDriveKey = keys[3] }, "");

    [Fact]
    public async Task SignIn_ChecksPasswordEmailAndHardware()
    {
        // The admin account is expected to log in even with keys x, y, z, w, while the created
        // user at the hardware check further down is rejected for mismatched keys.
        var login = await Login(ApiFixture.AdminEmail, ApiFixture.AdminPassword, new[] { "x", "y", "z", "w" });
        Assert.Equal("Login Successfull", (string)login["Msg"]);
        // The response echoes the user with the password blanked rather than returned.
        Assert.Equal("", (string)login["user"]["Password"]);
        // The access token's expiry must fall between now and one day from now.
        Assert.InRange(new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken((string)login["accessToken"]).ValidTo, DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
        Assert.Equal("Password is Incorrect", (string)(await Login(ApiFixture.AdminEmail, "Wrong@123", ApiFixture.Keys))["Msg"]);
        Assert.Equal("Email Is Required", (string)(await Login("", "Wrong@123", ApiFixture.Keys))["Msg"]);

        // CreateUser returns only an id and a token, so the email is read from the JWT's "email"
        // claim. The password used with it is the one the following login expects CreateUser to
        // set.
        var (_, token) = await api.CreateUser("Monitoring System");
        var email = (string)new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(token).Claims.First(c => c.Type == "email").Value;
        Assert.Equal("Hardware Not Matched", (string)(await Login(email, "Passw0rd!", new[] { "other", "bios-1", "cpu-1", "disk-1" }))["Msg"]);

        var keys = ApiFixture.Keys;
        // With a valid token, the posted keys are compared with the caller's stored hardware, and
        // changing only the motherboard key on the next line is enough to fail.
        Assert.Equal("Hardware Matched", (string)(await api.Post("ApplicationUser/HardwareAuthentication", new { MotherboardKey = keys[0], BiosKey = keys[1], ProcessorKey = keys[2], HardDriveKey = keys[3] }, token))["Msg"]);
        Assert.Equal("Hardware Not Matched", (string)(await api.Post("ApplicationUser/HardwareAuthentication", new { MotherboardKey = "x", BiosKey = keys[1], ProcessorKey = keys[2], HardDriveKey = keys[3] }, token))["Msg"]);
        // Logout is gated by action id 103, which this user's role does not grant.
        Assert.Equal("You Don't Have Permission", (string)(await api.Get("ApplicationUser/Logout", token))["Msg"]);
        Assert.Equal("You Have Permission", (string)(await api.Get("ApplicationUser/Logout"))["Msg"]);
    }

    [Fact]
    public async Task ApplicationUsers_CreateListUpdateViewAndAssignCustomRoles()
    {
        // This user is created with the admin-level calls below and is then renamed, re-roled and
        // given a custom role.
        var (id, _) = await api.CreateUser("Digital Monitoring And Analytics");
        var view = await api.Get($"ApplicationUser/Tab1View/{id}");
        var name = (string)view["data"]["UserName"];
        var email = (string)view["data"]["Email"];
        Assert.Equal("", (string)view["data"]["Password"]);

        // A user allowed to create and update users may not make anyone SuperAdmin.
        var (_, manager) = await api.CreateUser("Monitoring System", 92, 93);
        // One payload serves both attempts: with a null Id it is a create, and the C# `with` copy
        // on an anonymous type turns it into an update of the existing user. Both must be refused
        // for the SuperAdmin role.
        var superAdmin = new
        {
            Id = (string?)null, Name = "Boss", RoleName = "SuperAdmin", Email = ApiFixture.Unique("boss").Replace(" ", "") + "@test.local", Password = "Passw0rd!", ConfirmPassword = "Passw0rd!",
            Country = "IN", State = "GJ", Address = "Street 1", PhoneNumberCode = "+91", PhoneNumber = 1234567, MobileNumberCode = "+91", MobileNumber = 7654321,
            MotherboardKey = "m", BiosKey = "b", ProcessorKey = "p", HardDriveKey = "h"
        };
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("ApplicationUser/ApplicationUserCreateUpdate", superAdmin, manager))["Msg"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("ApplicationUser/ApplicationUserCreateUpdate", superAdmin with { Id = id, Email = email }, manager))["Msg"]);

        // The name is escaped for the query string, and the filter is expected to match this user
        // alone.
        var list = await api.Get($"ApplicationUser/GetApplicationUsers?name={Uri.EscapeDataString(name)}");
        Assert.Equal(1, (int)list["totalCount"]);

        var updated = await api.Post("ApplicationUser/ApplicationUserCreateUpdate", new
        {
            Id = id, Name = name + " Renamed", RoleName = "Monitoring System", Email = email, Password = "Passw0rd!2", ConfirmPassword = "Passw0rd!2",
            Country = "IN", State = "MH", Address = "Street 2", PhoneNumberCode = "+91", PhoneNumber = 1234567, MobileNumberCode = "+91", MobileNumber = 7654321,
            MotherboardKey = "m", BiosKey = "b", ProcessorKey = "p", HardDriveKey = "h"
        });
        Assert.Equal("Application User Updated", (string)updated["Msg"]);
        view = await api.Get($"ApplicationUser/Tab1View/{id}");
        Assert.Equal(name + " Renamed", (string)view["data"]["UserName"]);
        Assert.Equal("Monitoring System", (string)view["data"]["RoleName"]);
        // Logging in with the new password and the keys m, b, p, h confirms the update stored
        // both.
        await api.Login(email, "Passw0rd!2", new[] { "m", "b", "p", "h" });

        var roleName = ApiFixture.Unique("Role");
        // AcionIds is the property name the endpoint binds, and role["Data"] carries the new
        // role's id.
        var role = await api.Post("CustomRole/CustomRoleCreateUpdate", new { Name = roleName, AcionIds = new[] { 13L } });
        Assert.Equal("1", (string)(await api.Post("ApplicationUser/ApplicationUserCustomRolesCreateUpdate", new { ApplicationUserId = id, CustomRoleIds = new[] { (long)role["Data"] } }))["value"]);
        var tab4 = await api.Get($"ApplicationUser/Tab4View/{id}");
        // Single() also asserts that exactly one custom role is attached to the user.
        Assert.Equal(roleName, (string)tab4["data"].Single()["Name"]);

        var roles = await api.Get($"ApplicationUser/GetCustomRoles?name={Uri.EscapeDataString(roleName)}");
        Assert.Equal(roleName, (string)roles["data"][0]["Name"]);
    }

    [Fact]
    public async Task CustomRoles_CreateListViewUpdateDeleteAndGateActions()
    {
        var tree = await api.Get("CustomRole/CustomRoleData");
        // Flattens every action id in the sections tree, which must contain no duplicates across
        // subsections.
        var actionIds = tree.SelectTokens("$.Responsemessage.list[*].SubSections[*].Actions[*].Id").Select(x => (long)x).ToList();
        Assert.Equal(actionIds.Distinct().Count(), actionIds.Count);
        Assert.Contains(86L, actionIds);
        Assert.Contains(103L, actionIds);

        var name = ApiFixture.Unique("Role");
        // Only action 86 is posted, yet the view further down reports 103 then 86, and the test
        // fixes that order.
        var created = await api.Post("CustomRole/CustomRoleCreateUpdate", new { Name = name, SubSectionIds = new[] { 22L }, AcionIds = new[] { 86L } });
        Assert.Equal("Created", (string)created["Responsemessage"]);
        var id = (long)created["Data"];

        var list = await api.Get($"CustomRole/CustomRoleList?globalSearch={Uri.EscapeDataString(name)}");
        Assert.Equal(id, (long)list["FilteredData"][0]["Id"]);
        var view = await api.Get($"CustomRole/CustomRoleView/{id}");
        Assert.Equal(new[] { 22L }, view["Responsemessage"]["SubSectionIds"].Select(x => (long)x));
        Assert.Equal(new[] { 103L, 86L }, view["Responsemessage"]["ActionIds"].Select(x => (long)x));

        // The update omits SubSectionIds and is expected to leave exactly 86 and 90 as the role's
        // actions.
        var updated = await api.Post("CustomRole/CustomRoleCreateUpdate", new { Id = id, Name = name + "2", AcionIds = new[] { 86L, 90L } });
        Assert.Equal("Updated", (string)updated["Responsemessage"]);
        view = await api.Get($"CustomRole/CustomRoleView/{id}");
        Assert.Equal(name + "2", (string)view["Responsemessage"]["Name"]);
        Assert.Equal(new[] { 86L, 90L }, view["Responsemessage"]["ActionIds"].Select(x => (long)x));

        // A user holding the role passes the gates its ids grant (86 list, 90 view) and no other.
        var (userId, token) = await api.CreateUser("Monitoring System");
        await api.Post("ApplicationUser/ApplicationUserCustomRolesCreateUpdate", new { ApplicationUserId = userId, CustomRoleIds = new[] { id } });
        // A permitted call returns "Response" = "1", whereas a refusal is reported under
        // "Responsemessage".
        Assert.Equal("1", (string)(await api.Get("CustomRole/CustomRoleList", token))["Response"]);
        Assert.Equal("1", (string)(await api.Get($"CustomRole/CustomRoleView/{id}", token))["Response"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Get($"CustomRole/CustomRoleDelete/{id}", token))["Responsemessage"]);

        Assert.Equal("Custom Role Deleted", (string)(await api.Get($"CustomRole/CustomRoleDelete/{id}"))["Responsemessage"]);
        // Viewing a deleted role reports "Invalid Credential".
        Assert.Equal("Invalid Credential", (string)(await api.Get($"CustomRole/CustomRoleView/{id}"))["Responsemessage"]);
        // The deleted role's grants are gone with it.
        Assert.Equal("You Don't Have Permission", (string)(await api.Get("CustomRole/CustomRoleList", token))["Responsemessage"]);
    }

    [Fact]
    public async Task UserWithoutRole_IsNotAuthorized()
    {
        // The first 10 hex characters of a GUID give a unique local part.
        var email = Guid.NewGuid().ToString("N")[..10] + "@norole.local";
        // UserManager is used directly to create an account with an empty RoleName. Its
        // HardwareSetting is ApiFixture.HardwareHash of the fixture keys, so sign-in itself can
        // succeed.
        using (var scope = api.Scope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var user = new ApplicationUser { UserName = email, Email = email, Name = "No Role", RoleName = "", Password = "", Country = "", State = "", Address = "", PhoneNumberCode = "", MobileNumberCode = "", HardwareSetting = ApiFixture.HardwareHash(ApiFixture.Keys) };
            Assert.True((await users.CreateAsync(user, "Passw0rd!")).Succeeded);
        }
        var token = await api.Login(email, "Passw0rd!");
        // A user with no role gets "Not Authorized", a message distinct from the "You Don't Have
        // Permission" that role checks return.
        Assert.Equal("Not Authorized", (string)(await api.Get("CustomRole/CustomRoleList", token))["Responsemessage"]);
    }
}
