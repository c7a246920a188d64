/*
 * Covers roles, role-to-feature maps, user-to-role maps and access checks against the running
 * service. Tests change mappings through admin commands and then observe the effect through
 * queries, fresh log-ins, or the stored JSON collections the fixture reads from the data folder.
 * An access check names a resource by service, controller and action. The local HasAccess helper
 * fixes the controller to SecurityCommand and lets the query name, token, action and service vary.
 * Roles and maps persist in the shared service, so counts use lower bounds and each test uses its
 * own user.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.Security.Tests
{
    [Collection("Service")]
    public class RoleAndAccessTests
    {
        private readonly ServiceFixture service;

        public RoleAndAccessTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Sends either the HasAccess or the HasAccessEx query with the same body. A null
        /// serviceName is serialized as JSON null, which is how the missing-service case is
        /// produced.
        /// </summary>
        private JObject HasAccess(string query, string token, string actionName, string serviceName = "Security")
        {
            return service.Query(query, token, new { ServiceName = serviceName, ControllerName = "SecurityCommand", ActionName = actionName }).Body;
        }

        [Fact]
        public void CreatedRoleExistsAndIsFoundByItsTags()
        {
            // Built-in role names are refused at creation.
            Assert.Equal("Role name cannot be a built in role",
                (string)service.Command("CreateRole", service.AdminToken, new { RoleName = "tenantadmin" }).Body["ErrorMessage"]);
            Assert.Equal(HttpStatusCode.OK, service.Command("CreateRole", service.AdminToken, new { RoleName = "auditor", Tags = new[] { "custom" } }).Status);
            // "Auditor" collides with the existing "auditor", so duplicate role names are compared
            // without regard to case.
            Assert.Equal("Role with same name already exist",
                (string)service.Command("CreateRole", service.AdminToken, new { RoleName = "Auditor" }).Body["ErrorMessage"]);

            Assert.True((bool)service.Query("RoleExists", service.AdminToken, new { RoleName = "auditor" }).Body["Exists"]);
            Assert.False((bool)service.Query("RoleExists", service.AdminToken, new { RoleName = "nobody" }).Body["Exists"]);
            // Filters match role tags; here the result must be exactly auditor, the only role
            // created with the "custom" tag.
            var custom = service.Query("GetRoles", service.AdminToken, new { Filters = new[] { "custom" } }).Body["Roles"];
            Assert.Equal(new[] { "auditor" }, custom.Select(r => (string)r["RoleName"]));
            // This is a lower bound, because roles created by other tests remain in the shared
            // store.
            Assert.True(service.Query("GetRoles", service.AdminToken, new { }).Body["Roles"].Count() >= 5);
        }

        [Fact]
        public void RoleFeatureMapsGrantAccessAndAreUpdatedAndRemoved()
        {
            var password = service.CreateActiveUser("mapped");
            // The user gets the manager role by role id. With no feature mapped to that role,
            // CreateUser is still denied at this point.
            Assert.Equal(HttpStatusCode.OK, service.Command("CreateUserRoleMap", service.AdminToken, new { UserId = service.UserId("mapped"), RoleId = "manager-role" }).Status);
            var token = (string)service.LogIn("mapped", password).Body["access_token"];
            Assert.False((bool)HasAccess("HasAccess", token, "CreateUser")["HasAccess"]);

            // A role feature map without FeatureIds is refused.
            Assert.Equal("No features mapped", (string)service.Command("CreateRoleFeatureMap", service.AdminToken, new { RoleName = "manager" }).Body["ErrorMessage"]);
            Assert.Equal(HttpStatusCode.OK, service.Command("CreateRoleFeatureMap", service.AdminToken, new { RoleName = "manager", FeatureIds = new[] { "my-account" } }).Status);
            // A second create for "Manager" with another feature adds no second record: the stored
            // maps below show a single map for the role under either spelling.
            Assert.Equal(HttpStatusCode.OK, service.Command("CreateRoleFeatureMap", service.AdminToken, new { RoleName = "Manager", FeatureIds = new[] { "user-management" } }).Status);
            // Reads RoleFeatureMaps.json directly and lower-cases each role name so that both
            // spellings are counted.
            var maps = service.Stored("RoleFeatureMaps").Where(m => ((string)m["RoleName"]).ToLower() == "manager").ToList();
            Assert.Single(maps);
            // Uses the same token as before, with no new log-in. Access is therefore evaluated
            // from the current maps on each query, not fixed when the token was issued.
            Assert.True((bool)HasAccess("HasAccess", token, "CreateUser")["HasAccess"]);

            // Maps are removed by the ItemId of the stored record; an unknown id answers an error
            // message.
            Assert.Equal("Role feature map does not exist", (string)service.Command("RemoveRoleFeatureMap", service.AdminToken, new { ItemId = "unknown" }).Body["ErrorMessage"]);
            Assert.Equal(HttpStatusCode.OK, service.Command("RemoveRoleFeatureMap", service.AdminToken, new { ItemId = (string)maps[0]["ItemId"] }).Status);
            // Once the map is gone, the same token is denied again.
            Assert.False((bool)HasAccess("HasAccess", token, "CreateUser")["HasAccess"]);
        }

        [Fact]
        public void UserRoleMapsAddAndRemoveTheRoleOfTheNextLogIn()
        {
            var password = service.CreateActiveUser("promoted");
            var userId = service.UserId("promoted");

            // Each invalid request breaks one rule: an unknown user, an empty role id, or an
            // unknown role id.
            Assert.Equal("User does not exist", (string)service.Command("CreateUserRoleMap", service.AdminToken, new { UserId = "unknown", RoleId = "admin-role" }).Body["ErrorMessage"]);
            Assert.Equal("Role id require", (string)service.Command("CreateUserRoleMap", service.AdminToken, new { UserId = userId, RoleId = "" }).Body["ErrorMessage"]);
            Assert.Equal("Role does not exist", (string)service.Command("CreateUserRoleMap", service.AdminToken, new { UserId = userId, RoleId = "unknown-role" }).Body["ErrorMessage"]);
            Assert.Equal(HttpStatusCode.OK, service.Command("CreateUserRoleMap", service.AdminToken, new { UserId = userId, RoleId = "admin-role" }).Status);
            // The token response carries the user as a JSON string in "user", so it is parsed a
            // second time to read Roles. Each new log-in reflects the current role maps.
            Assert.Contains("admin", JObject.Parse((string)service.LogIn("promoted", password).Body["user"])["Roles"].ToObject<string[]>());

            Assert.Equal(HttpStatusCode.OK, service.Command("RemoveUserRoleMap", service.AdminToken, new { UserId = userId, RoleId = "admin-role" }).Status);
            Assert.DoesNotContain("admin", JObject.Parse((string)service.LogIn("promoted", password).Body["user"])["Roles"].ToObject<string[]>());
            // The map is requested by RoleId but stored with a RoleName. No admin map may remain
            // for the user.
            Assert.DoesNotContain(service.Stored("UserRoleMaps"), m => (string)m["UserId"] == userId && (string)m["RoleName"] == "admin");
        }

        [Fact]
        public void HasAccessGrantsTheAdminDeniesTheAppUserAndChecksTheQuery()
        {
            // Creates the user and logs in with the returned password in one expression.
            var appUserToken = (string)service.LogIn("appuser1", service.CreateActiveUser("appuser1")).Body["access_token"];

            // Both query variants must give identical answers for every case checked.
            foreach (var query in new[] { "HasAccess", "HasAccessEx" })
            {
                var granted = HasAccess(query, service.AdminToken, "CreateUser");
                Assert.True((bool)granted["HasAccess"]);
                Assert.Equal(new[] { "ACCESS_GRANTED" }, granted["Messages"].ToObject<string[]>());
                // The resource echoes service, controller and action joined by '/'.
                Assert.Equal("Security/SecurityCommand/CreateUser", (string)granted["Resource"]);

                Assert.Equal(new[] { "ACCESS_DENIED" }, HasAccess(query, appUserToken, "CreateUser")["Messages"].ToObject<string[]>());
                // An appuser may call ChangePassword but not CreateUser.
                Assert.True((bool)HasAccess(query, appUserToken, "ChangePassword")["HasAccess"]);
                // A client-credentials token is denied even ChangePassword.
                Assert.Equal(new[] { "ACCESS_DENIED" }, HasAccess(query, service.SiteToken(), "ChangePassword")["Messages"].ToObject<string[]>());
                // A null service name yields SERVICE_NAME_REQUIRE rather than a grant or a denial.
                Assert.Equal(new[] { "SERVICE_NAME_REQUIRE" }, HasAccess(query, service.AdminToken, "CreateUser", null)["Messages"].ToObject<string[]>());
            }

            var user = service.Query("GetUserById", service.AdminToken, new { UserId = service.UserId("appuser1") }).Body["User"];
            // The account is disabled by sending the fetched user back through UpdateUser with
            // Active set to false.
            user["Active"] = false;
            service.Command("UpdateUser", service.AdminToken, user);
            // The token issued before disabling now gets USER_ACCOUNT_DISABLED, so account state
            // is also checked on each access query.
            Assert.Equal(new[] { "USER_ACCOUNT_DISABLED" }, HasAccess("HasAccess", appUserToken, "ChangePassword")["Messages"].ToObject<string[]>());
            Assert.Equal(new[] { "USER_ACCOUNT_DISABLED" }, HasAccess("HasAccessEx", appUserToken, "ChangePassword")["Messages"].ToObject<string[]>());
        }

        [Fact]
        public void AppFeaturesAndTheFeatureCachesAreServedFromTheStoredFeatures()
        {
            // GetAppFeatures answers a JSON array, so .Json is used; Body would be an empty object
            // for an array.
            var features = service.Query("GetAppFeatures", service.AdminToken, new { }).Json;
            // Features form a tree through ParentFeatureId; user-directory sits under
            // user-management.
            Assert.Contains(features, f => (string)f["FeatureId"] == "user-directory" && (string)f["ParentFeatureId"] == "user-management");

            // Both cache rebuild queries answer an empty array.
            Assert.Empty(service.Query("RebuildFeatureServiceCache", service.AdminToken, new { }).Json);
            Assert.Empty(service.Query("RebuildAppFeatureCache", service.AdminToken, new { }).Json);
        }
    }
}
