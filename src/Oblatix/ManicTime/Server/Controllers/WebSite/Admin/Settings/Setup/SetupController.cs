using System.Runtime.Versioning;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Replication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        DeploymentFileDto deploymentFileDto;
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        deploymentFileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // Get passes true to LicenseSettingsApplier.Apply, whereas CheckUser passes false.
        LicenseSettingsApplier.Apply(deploymentFileDto, true);
        return deploymentFileDto;
    }
    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        // The assertion sits outside the try, so an authorization failure propagates instead of
        // being turned into Invalid by the catch.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        try
        {
            // A null or empty name is rejected before any lookup.
            if (string.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;
            
            var appSettings = _globalAppSettings.GetSnapshot();
            if (appSettings.AuthenticationType() != "ManicTime")
            {
                // A domain-qualified name is required here. For example, CORP\tracker splits into
                // domain CORP and user tracker, while tracker or a\b\c yield Invalid.
                var clientUserNameSplit = clientUsername.Split('\\');
                if (clientUserNameSplit.Length != 2)
                    return ClientValidStatus.Invalid;

                // When the password is not being updated, the posted one is replaced by the
                // password stored in the deployment content's server section. A missing section or
                // server gives null.
                if (!updateClientPassword)
                {
                    var deploymentFileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                    LicenseSettingsApplier.Apply(deploymentFileDto, false);
                    clientPassword = deploymentFileDto?.Server?.Password;
                }

                return CheckWindowsUser(clientUserNameSplit[0], clientUserNameSplit[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
            }

            // The name is lower-cased before the lookup, so Tracker and tracker query the same
            // key.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
            if (users.Length == 0)
                return ClientValidStatus.Invalid;

            // An account without a LockSecret counts as Valid, and if every match has one the
            // result is Locked. SingleOrDefault throws when more than one unlocked match exists,
            // and the catch then reports Invalid.
            var user = users.SingleOrDefault(a => a.LockSecret == null);
            return user != null ? ClientValidStatus.Valid : ClientValidStatus.Locked;
        }
        catch (Exception ex)
        {
            // Any exception during the check is logged with the user name and reported as Invalid.
            _logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        Response.ContentType = MediaTypes.ApplicationJson;
        // The content type and attachment header make the browser save the response as
        // ManicTimeTrackerSettings.json.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
        // Missing deployment content or a missing Server section is created empty so a URL can
        // still be filled in.
        var deploymentFileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
        var serverDto = deploymentFileDto.Server ??= new ClientSettingsServerDto();
        if (serverDto.Url == null)
            serverDto.Url = $"{Request.Scheme}://{Request.Host}";
        deploymentFileDto._override = "forbid";
        // Newtonsoft serializes the result indented, omits nulls and writes camelCase names, so
        // Server.Url appears as server.url.
        return Json(deploymentFileDto, new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore, ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() });
    }

    /// <summary>
    /// Marked Windows-only because System.DirectoryServices.AccountManagement runs only there.
    /// </summary>
    [SupportedOSPlatform("windows")]
    bool CheckWindowsUser(string domain, string username, string clientPassword)
    {
        // A domain equal to this machine's name, compared ignoring case, is checked against local
        // accounts, and any other domain is checked against the domain.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
        try
        {
            // Any exception from creating the context or validating the credentials is logged and
            // turned into false.
            using var principalContext = new PrincipalContext(contextType, domain);
            return principalContext.ValidateCredentials(username, clientPassword);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }
}
