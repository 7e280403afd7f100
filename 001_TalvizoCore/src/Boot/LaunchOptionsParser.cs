/*
 * Parses the command line in one pass. Each switch case either sets a flag, takes one checked
 * value, or, for --set-role, takes two. The first bad token ends the parse with a result holding
 * null options and a message. After the loop, cross-checks reject options used in the wrong run
 * mode or without the options they depend on. Anything left unset falls back to a default when the
 * LaunchOptions is built.
 */
using Talvizo.Core.Auth;
using System.Net;

namespace Talvizo.Core.Boot;

/// <summary>Parses Talvizo's command line into launch options, reporting (never throwing on) bad input.</summary>
public static class LaunchOptionsParser
{
    /// <summary>
    /// Every return yields either options with a null message or null options with a message, never
    /// both. Nothing here throws on bad input; it returns a message instead.
    /// </summary>
    public static LaunchParseResult Parse(IReadOnlyList<string> args)
    {
        // Only --server changes the mode. The mode-specific checks run after the loop, so --server
        // can appear anywhere in the arguments.
        var mode = RunMode.Client;
        string? smokeDir = null;
        string? shutdownFile = null, connectUrl = null, bind = null, tlsCert = null, tlsKey = null,
            trustCert = null, metricsFile = null, setRoleName = null, updateDir = null, updateDirLinux = null;
        int? port = null;
        NetTestScenario? netTest = null;
        StaffRole? setRoleTo = null;
        // Zero means "not given", because any accepted value is 1..10000; the client-only check
        // later tests tileChurn > 0 for that reason.
        int tileChurn = 0;
        bool noDb = false, alwaysDrop = false, alwaysSeed = false, fastGrowth = false,
            easyGems = false, crowd = false, forgetMarks = false, afterUpdate = false,
            revisitWin = false;

        // Options that take values move i forward inside the loop body, so the next pass starts
        // after the consumed values.
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--server":
                    mode = RunMode.Server;
                    break;
                case "--no-db":
                    noDb = true;
                    break;
                case "--dev-always-drop":
                    alwaysDrop = true;
                    break;
                case "--dev-always-seed":
                    alwaysSeed = true;
                    break;
                case "--dev-fast-growth":
                    fastGrowth = true;
                    break;
                case "--dev-easy-gems":
                    easyGems = true;
                    break;
                case "--dev-crowd":
                    crowd = true;
                    break;
                case "--dev-festival":
                    revisitWin = true;
                    break;
                case "--forget-marks":
                    forgetMarks = true;
                    break;
                case "--after-update":
                    afterUpdate = true;
                    break;
                case "--set-role":
                    // Two more tokens must follow. For ["--set-role", "bob"], i = 0 and i + 2 = 2
                    // >= Count 2, so it fails. Unlike single-value options, neither token is
                    // checked for a leading "--".
                    if (i + 2 >= args.Count)
                        return new(null, "--set-role needs a name and a role (player, helper, moderator or admin).");
                    setRoleName = args[++i];
                    var roleWord = args[++i];
                    if (!AccountNames.IsValid(setRoleName))
                        return new(null, $"--set-role: '{setRoleName}' isn't a valid account name.");
                    // Enum.TryParse also accepts numeric text such as "3", so the int.TryParse
                    // test turns numbers away. IsDefined catches values that parse but are not a
                    // named role.
                    if (!Enum.TryParse<StaffRole>(roleWord, ignoreCase: true, out var parsedRole) ||
                        !Enum.IsDefined(parsedRole) || int.TryParse(roleWord, out _))
                        return new(null, "--set-role: the role must be player, helper, moderator or admin.");
                    setRoleTo = parsedRole;
                    break;
                case "--smoke-test":
                case "--port":
                case "--shutdown-file":
                case "--connect":
                case "--net-test":
                case "--dev-tile-churn":
                case "--bind":
                case "--tls-cert":
                case "--tls-key":
                case "--trust-cert":
                case "--metrics-file":
                case "--update-dir":
                case "--update-dir-linux":
                    // A value that starts with "--" counts as missing, so "--port --server"
                    // reports that --port needs a value and does not swallow --server.
                    if (i + 1 >= args.Count || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                        return new(null, $"{args[i]} requires a value.");
                    // After ++i, args[i - 1] is the option name again, so the inner switch
                    // dispatches on it while value holds its argument.
                    var value = args[++i];
                    switch (args[i - 1])
                    {
                        case "--smoke-test":
                            smokeDir = value;
                            break;
                        case "--shutdown-file":
                            shutdownFile = value;
                            break;
                        case "--connect":
                            if (!TransportPolicy.IsAllowedClientUrl(value, out var reason))
                                return new(null, $"--connect {value}: {reason}");
                            connectUrl = value;
                            break;
                        case "--port":
                            // Text that is not a number and numbers outside 1..65535 both fail
                            // with the same message, for example "0" or "70000".
                            if (!int.TryParse(value, out var portValue) || portValue is < 1 or > 65535)
                                return new(null, $"--port must be 1..65535, got '{value}'.");
                            port = portValue;
                            break;
                        case "--dev-tile-churn":
                            if (!int.TryParse(value, out var churn) || churn is < 1 or > 10000)
                                return new(null, $"--dev-tile-churn must be 1..10000, got '{value}'.");
                            tileChurn = churn;
                            break;
                        case "--bind":
                            // Only the literal "*" or an IP literal is accepted. A host name such
                            // as "localhost" is rejected here even though IsLoopback would accept
                            // it.
                            if (value != "*" && !IPAddress.TryParse(value, out _))
                                return new(null, $"--bind must be an IP address or *, got '{value}'.");
                            bind = value;
                            break;
                        case "--tls-cert":
                            tlsCert = value;
                            break;
                        case "--tls-key":
                            tlsKey = value;
                            break;
                        case "--trust-cert":
                            trustCert = value;
                            break;
                        case "--metrics-file":
                            metricsFile = value;
                            break;
                        case "--update-dir":
                            updateDir = value;
                            break;
                        case "--update-dir-linux":
                            updateDirLinux = value;
                            break;
                        case "--net-test":
                            // Dashes are removed and case is ignored before matching an enum name.
                            // The error lists every name in lowercase, joined by commas.
                            if (!Enum.TryParse<NetTestScenario>(value.Replace("-", ""), ignoreCase: true, out var scenario) ||
                                !Enum.IsDefined(scenario))
                                return new(null, $"--net-test must be one of " +
                                    $"{string.Join(", ", Enum.GetNames<NetTestScenario>()).ToLowerInvariant()}.");
                            netTest = scenario;
                            break;
                    }
                    break;
                default:
                    return new(null, $"Unknown argument '{args[i]}'.");
            }
        }

        if (mode == RunMode.Server && (smokeDir is not null || connectUrl is not null || netTest is not null ||
            trustCert is not null))
            return new(null, "--smoke-test, --connect, --net-test and --trust-cert are " +
                "client-only options.");
        if (mode == RunMode.Server && setRoleName is not null && noDb)
            return new(null, "--set-role changes the saved account: it can't be used with --no-db.");
        // The cert and key are compared only by whether each is set: both or neither. This
        // guarantees that later tlsCert checks also cover the key.
        if (mode == RunMode.Server && (tlsCert is null) != (tlsKey is null))
            return new(null, "--tls-cert and --tls-key go together.");
        if (mode == RunMode.Server && (bind is not null && bind != "*" && !TransportPolicy.IsLoopback(bind) &&
            tlsCert is null || bind == "*" && tlsCert is null))
            return new(null, $"--bind {bind} is reachable from other machines: it needs --tls-cert and " +
                $"--tls-key (tools/make-cert.ps1).");
        // Each server-only value is tested against its unset state (null, false or zero).
        // --after-update is not in this list, so it is accepted in either mode.
        if (mode == RunMode.Client && (port is not null || shutdownFile is not null || tileChurn > 0 ||
            noDb || alwaysDrop || alwaysSeed || fastGrowth || easyGems || crowd || forgetMarks || revisitWin ||
            bind is not null || tlsCert is not null || tlsKey is not null || metricsFile is not null ||
            setRoleName is not null || updateDir is not null || updateDirLinux is not null))
            return new(null, "--port, --shutdown-file, --dev-tile-churn, --dev-always-drop, --dev-always-seed, " +
                "--dev-fast-growth, --dev-easy-gems, --dev-crowd, --dev-festival, --forget-marks, --bind, " +
                "--tls-cert, --tls-key, --metrics-file, --update-dir, --update-dir-linux and --no-db are " +
                "server-only options (clients use --connect).");
        // In server mode, a net test has already been rejected above, so this check only matters
        // for clients.
        if (netTest is not null && smokeDir is null)
            return new(null, "--net-test needs --smoke-test <dir> for its results.");

        return new(new LaunchOptions(mode, smokeDir, port ?? 7777, shutdownFile,
            connectUrl ?? "ws://127.0.0.1:7777", netTest, tileChurn, noDb, alwaysDrop, alwaysSeed,
            fastGrowth, easyGems, bind ?? "127.0.0.1", tlsCert, tlsKey, trustCert, metricsFile, setRoleName,
            setRoleTo, crowd, updateDir, afterUpdate, revisitWin, forgetMarks, updateDirLinux), null);
    }
}
