using Talvizo.Core.Auth;

namespace Talvizo.Core.Boot;

/// <summary>
/// The startup configuration of the server binary–one immutable record holding everything
/// <c>Program.cs</c> needs to finish assembling the authoritative server, parsed from the command line.
/// <para>
/// Every field is named after the flag it came from: <see cref="NetTest"/> is a "this run" scenario only when the flag was present;
/// <see cref="MetricsFile"/> is the path only when the flag was present; <see cref="SetRoleName"/> is non-null only in set-role mode.
/// </para>
/// </summary>
/// <param name="Mode">What the process does with itself once configured: listen as the authoritative server, connect as the headless test client, run one of the <c>--net-test</c> scenarios, or finish a staged update.</param>
/// <param name="SmokeTestOutputDir">The directory the <c>--smoke-test</c> harness copies server/client logs and artifacts into; null outside the harness.</param>
/// <param name="Port">The port the server listens on (or the headless client connects to). Defaults to 7777.</param>
/// <param name="ShutdownFile">A path the server polls–if it appears the server begins an orderly shutdown; null disables it.</param>
/// <param name="ConnectUrl">The server URL the headless client connects to. Defaults to loopback on the default port.</param>
/// <param name="NetTest">The <c>--net-test</c> scenario, present only when that flag was. Null means there is no single-run scenario.</param>
/// <param name="DevTileChurn">Each tick the world simulation toggles this many tiles between grass and dirt. 0 disables it.</param>
/// <param name="NoDatabase">Run without the durable database–nothing persisted across restart.</param>
/// <param name="DevAlwaysDrop">Make every survivor drop with no exploration threshold.</param>
/// <param name="DevAlwaysSeed">Make every survivor seed with no exploration threshold.</param>
/// <param name="DevFastGrowth">Trim the time a crop needs to grow.</param>
/// <param name="DevEasyGems">Lower the gem rates the engine asks for.</param>
/// <param name="BindAddress">The interface the server binds to. Defaults to loopback, so a bare run is never reachable off the machine by accident.</param>
/// <param name="TlsCertPath">A PEM certificate file. Present means the server runs TLS–plaintext only when this is null.</param>
/// <param name="TlsKeyPath">The matching PEM private key, paired with <see cref="TlsCertPath"/>.</param>
/// <param name="TrustCertPath">The certificate the test client trusts.</param>
/// <param name="MetricsFile">A path the ops metrics snapshot is dumped to; null disables metrics.</param>
/// <param name="SetRoleName">The <c>--set-role</c> target: the account name to act on, paired with <see cref="SetRoleTo"/>. Null outside set-role mode.</param>
/// <param name="SetRoleTo">The <see cref="StaffRole"/> <c>--set-role</c> targets. Null unless <see cref="SetRoleName"/> is also non-null.</param>
/// <param name="DevCrowd">Fill the crowd to its capacity with test players.</param>
/// <param name="UpdateDir">The staged-update folder passed with <c>--update</c>. Null outside of an update run.</param>
/// <param name="AfterUpdate">This instance is the relaunch of a server stopped to complete an update.</param>
/// <param name="DevFestival">Open the festival collection window immediately.</param>
/// <param name="ForgetMarks">The <c>--forget-marks</c> flag: forget every stored <c>(world, name)</c> mark. <em>DESTRUCTIVE.</em> Default off.</param>
/// <param name="UpdateDirLinux">The Linux staged-update folder holding the Linux build in its root. Null outside of an update run.</param>
public sealed record LaunchOptions(
    RunMode Mode,
    string? SmokeTestOutputDir,
    int Port = LaunchOptions.DefaultPort,
    string? ShutdownFile = null,
    string ConnectUrl = LaunchOptions.DefaultConnectUrl,
    NetTestScenario? NetTest = null,
    int DevTileChurn = 0,
    bool NoDatabase = false,
    bool DevAlwaysDrop = false,
    bool DevAlwaysSeed = false,
    bool DevFastGrowth = false,
    bool DevEasyGems = false,
    string BindAddress = LaunchOptions.DefaultBindAddress,
    string? TlsCertPath = null,
    string? TlsKeyPath = null,
    string? TrustCertPath = null,
    string? MetricsFile = null,
    string? SetRoleName = null,
    StaffRole? SetRoleTo = null,
    bool DevCrowd = false,
    string? UpdateDir = null,
    bool AfterUpdate = false,
    bool DevFestival = false,
    bool ForgetMarks = false,
    string? UpdateDirLinux = null)
{
    /// <summary>The port the server listens on when <c>--port</c> is absent.</summary>
    public const int DefaultPort = 7777;

    /// <summary>The interface the server binds when <c>--bind</c> is absent. Loopback rather than <c>0.0.0.0</c> so a bare run is never reachable off the machine by accident.</summary>
    public const string DefaultBindAddress = "127.0.0.1";

    /// <summary>The server certificate's name.</summary>
    public const string CertificateName = "talvizo-server";

    /// <summary>The server URL the headless client connects to when no <c>--url</c> is given: loopback on the default port.</summary>
    public const string DefaultConnectUrl = "ws://127.0.0.1:7777";

    /// <summary>
    /// The fallback options: client mode on the default loopback port with every other setting at its default.
    /// </summary>
    public static readonly LaunchOptions Default =
        new(
            Mode: RunMode.Client,
            SmokeTestOutputDir: null);

    /// <summary>True only for the <c>--set-role</c> mode—when <see cref="SetRoleName"/> is present.</summary>
    public bool IsSetRole => SetRoleName is not null;

    /// <summary>Whether the server will run TLS, so everything downstream branches on this rather than re-checking <see cref="TlsCertPath"/> at each site.</summary>
    public bool UsesTls => TlsCertPath is not null;
}
