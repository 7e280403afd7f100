using System.Linq;
using System;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Core.Auth;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

/// <summary>
/// The game's front door: log in or make an account, over the same connection
/// the game then uses. Flow: type name+password, Enter or press Log in, and
/// it connects and sends the request; the reply either lets you in or says
/// why not. Account creation asks for the password twice first.
/// </summary>
public partial class LoginScreen : Control
{
    private readonly NetClient _client;
    private readonly string _defaultUrl;
    private readonly string _rememberedName;

    private LineEdit _username = null!;
    private LineEdit _password = null!;
    private LineEdit _confirm = null!;
    private Label _confirmLabel = null!;
    private Button _loginButton = null!;
    private Button _registerButton = null!;
    // Made with the screen, so a message given before it enters the tree is already showing when
    // _Ready decides whether to dial.
    private readonly Label _status = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(280, 40) };
    private CheckBox _remember = null!;
    private PendingAction _pending = PendingAction.None;
    private string? _token;

    private enum PendingAction { None, Login, Register, TokenLogin }

    /// <summary>Fires once logged in, carrying the display name for the session
    /// and the resume token.</summary>
    public event Action<string, string>? LoggedIn;

    /// <summary>
    /// Godot creates script nodes through a parameterless constructor, so this one exists for that;
    /// real use goes through the three-argument constructor with a client and server address.
    /// </summary>
    public LoginScreen() : this(null!, "", null) { }

    /// <summary>The server address this screen connects to.</summary>
    public string ServerUrl => _defaultUrl;

    /// <summary>Where the remember-me login keeps its token on this machine.</summary>
    public string RememberPath { get; init; } = "user://login.cfg";

    /// <summary>The name in the username box after a password login.</summary>
    public string TypedName { get; private set; } = "";

    public LoginScreen(NetClient client, string serverUrl, string? rememberedName)
    {
        _client = client;
        _defaultUrl = serverUrl;
        _rememberedName = rememberedName;
    }

    // With a remembered login at hand the screen does not wait for the form:
    // it sends the saved token as soon as the link is up and only shows status.
    public bool AutoLogin { get; init; }

    // Switch-account, done in the running game: main passes a saved account's
    // token and name, and the screen does a token login with it instead of
    // waiting for the form.
    public string? SwitchToken { get; init; }
    public string? SwitchName { get; init; }
    private bool _switching;

    /// <summary>True while the box is set to remember this login.</summary>
    public bool RememberTicked => _remember.ButtonPressed;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The login is the games first impression: sky behind it, and the same
        // stone-and-gold theme the rest of the UI now uses, so Talvizo looks
        // like one game from the front door on.
        Theme = UiTheme.Get();
        AddChild(new TitleBackdrop());
        AddChild(UiTheme.VersionTag());
        var center = new CenterContainer();
        AddChild(center);
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 10);
        stack.AddChild(GameTitle());

        var panel = new PanelContainer();
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(280, 0) };
        box.AddThemeConstantOverride("separation", 6);

        _username = Field(box, "Username", _rememberedName ?? "");
        _username.MaxLength = AccountNames.MaxLength;
        _password = Field(box, "Password", "");
        _password.Secret = true;
        _password.MaxLength = PasswordRules.MaxLength;
        _password.TextSubmitted += _ => OnLogin();

        _confirmLabel = new Label { Text = "Password again", Visible = false };
        box.AddChild(_confirmLabel);
        // Submitting the confirm box is the same as pressing Create account:
        // the second click only checks the two boxes and does the work.
        _confirm = new LineEdit { Secret = true, MaxLength = PasswordRules.MaxLength, Visible = false };
        _confirm.TextSubmitted += _ => OnRegister();
        box.AddChild(_confirm);

        // A remembered login means the game goes straight into its saved account
        // on this device. One tick: on next time, just press Log in.
        _token = RememberedLogin.TokenFor(RememberPath, _defaultUrl);
        _remember = new CheckBox
        {
            Text = "Remember me",
            ButtonPressed = _token != null,
            TooltipText = "Stay logged in on this PC. Untick to forget it.",
        };
        _remember.Toggled += on =>
        {
            // Only an explicit untick forgets; logging in without the tick keeps it.
            if (on || _pending != PendingAction.None) return;
            RememberedLogin.Forget(RememberPath);
            _token = null;
            ShowSavedHint();
        };
        box.AddChild(_remember);
        ShowSavedHint();

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 6);
        _loginButton = new Button { Text = "Log in", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _registerButton = new Button { Text = "Create account", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _loginButton.Pressed += OnLogin;
        _registerButton.Pressed += OnRegister;
        buttons.AddChild(_loginButton);
        buttons.AddChild(_registerButton);
        box.AddChild(buttons);

        box.AddChild(_status);

        panel.AddChild(box);
        stack.AddChild(panel);
        center.AddChild(stack);
        // Remembered name already filled in: skip the box and go straight to the
        // password.
        if (_rememberedName != null) _password.CallDeferred(Control.MethodName.GrabFocus);
        else _username.CallDeferred(Control.MethodName.GrabFocus);

        _client.Connected += OnConnected;
        _client.ConnectionFailed += OnConnectionLost;
        _client.Disconnected += OnConnectionLost;
        _client.MessageReceived += OnMessage;

        // Switch-account: the given token goes out as soon as the link is up.
        if (SwitchToken != null)
        {
            _switching = true;
            _token = SwitchToken;
            _pending = PendingAction.TokenLogin;
            SetBusy(true);
            _status.Text = "Switching to " + SwitchName + "…";
            // While the client is still connecting, neither branch runs: OnConnected will call
            // SendPending once the link is up, because _pending is already TokenLogin.
            if (_client.State == NetClient.ConnectionState.Connected) SendPending();
            else if (_client.State == NetClient.ConnectionState.Disconnected
                     && _client.ConnectTo(_defaultUrl) != Error.Ok)
                Done(null);
            return;
        }

        // Launch with a remembered login: the saved token goes out as soon as
        // the link is up. Failure falls back to the normal flow.
        if (AutoLogin && _token != null && _rememberedName != null)
        {
            _pending = PendingAction.TokenLogin;
            SetBusy(true);
            _status.Text = "Logging in as " + _rememberedName + "…";
            if (_client.State == NetClient.ConnectionState.Connected) SendPending();
            else if (_client.State == NetClient.ConnectionState.Disconnected
                     && _client.ConnectTo(_defaultUrl) != Error.Ok)
                Done(null);
        }
        else if (_client.State == NetClient.ConnectionState.Disconnected && _status.Text.Length == 0)
        {
            _status.Text = "Connecting to the server…";
            _client.ConnectTo(_defaultUrl);
        }
    }

    private void OnConnected()
    {
        // The ready line shows only when idle, because a pending request will replace it straight
        // away in SendPending.
        if (_pending == PendingAction.None) _status.Text = "Connected. Log in or create an account.";
        SendPending();
    }

    // The title is built in code so the whole client has no scene files, which
    // are the kind of file a Godot version bump breaks without noticing.
    public static Control GameTitle()
    {
        var column = new VBoxContainer();
        var name = new Label { Text = "TALVIZO", HorizontalAlignment = HorizontalAlignment.Center };
        name.AddThemeFontSizeOverride("font_size", 44);
        name.AddThemeColorOverride("font_color", UiTheme.Accent);
        name.AddThemeColorOverride("font_shadow_color", new Color(0.12f, 0.08f, 0.02f, 0.9f));
        name.AddThemeConstantOverride("shadow_offset_x", 3);
        name.AddThemeConstantOverride("shadow_offset_y", 3);
        column.AddChild(name);
        var tag = new Label { Text = "dig · build · grow · splice", HorizontalAlignment = HorizontalAlignment.Center };
        // Dark ink rather than the cloud white: white got lost at small size on
        // the light sky.
        tag.AddThemeColorOverride("font_color", new Color(0.12f, 0.16f, 0.26f));
        tag.AddThemeColorOverride("font_shadow_color", new Color(1, 1, 1, 0.35f));
        column.AddChild(tag);
        return column;
    }

    // Unsubscribe, or the client keeps delegates on a freed node.
    public override void _ExitTree()
    {
        _client.Connected -= OnConnected;
        _client.ConnectionFailed -= OnConnectionLost;
        _client.Disconnected -= OnConnectionLost;
        _client.MessageReceived -= OnMessage;
    }

    private void OnConnectionLost(string reason)
    {
        // Not when the server already voiced its own reason: the close is just
        // the server hanging up on that, so the server's words win and the bare
        // reason would only overwrite them.
        bool serverSpoke = _pending == PendingAction.None
            && _client.LastNoticeCode == NoticeCode.ShuttingDown;
        Done(serverSpoke ? null : reason);
    }

    /// <summary>Shows a line in the status area: main uses this when the game's
    /// world window drops mid-play, so you are back at the login with an
    /// explanation instead of a screen that silently stopped working.</summary>
    public void ShowStatus(string text) => _status.Text = text;

    /// <summary>True once a status line is showing.</summary>
    public bool IsStatusSet => _status.Text.Length > 0;

    // A labelled box, and the box itself, as the node to return: some callers want to
    // read its text, the username box wants a max length set on it.
    private static LineEdit Field(VBoxContainer box, string label, string value)
    {
        box.AddChild(new Label { Text = label });
        var edit = new LineEdit { Text = value };
        box.AddChild(edit);
        return edit;
    }

    /// <summary>True when Log in would use the remembered token: a token is
    /// saved, the password box is empty and the remembered name is still in
    /// the username box.</summary>
    public bool UsesSavedLogin => _token != null && _password.Text == "" &&
        string.Equals(_username.Text, _rememberedName, StringComparison.OrdinalIgnoreCase);

    // When a remembered login exists the password is pre-filled-looking but empty,
    // and Log in will use the token: say so, because an empty box with an active
    // Log in button is what read as "you still have to type it".
    private void ShowSavedHint() => _password.PlaceholderText = _token != null ? "Saved: just press Log in" : "";

    private void OnLogin() => Start(UsesSavedLogin ? PendingAction.TokenLogin : PendingAction.Login);

    private void OnRegister()
    {
        if (!AccountNames.IsValid(_username.Text))
        {
            _status.Text = "Usernames are 3-20 letters, digits or _.";
            return;
        }
        if (!PasswordRules.IsAcceptable(_password.Text, _username.Text))
        {
            _status.Text = "Passwords need at least 8 characters and can't be your username.";
            return;
        }
        // The first valid press only reveals the confirm box and returns. The request goes out on
        // a later press, once both boxes match.
        if (!_confirm.Visible)
        {
            _confirmLabel.Visible = _confirm.Visible = true;
            _confirm.Text = "";
            _status.Text = "Type your password again to make sure, then press Create account.";
            _confirm.CallDeferred(Control.MethodName.GrabFocus);
            return;
        }
        if (_confirm.Text != _password.Text)
        {
            _status.Text = "The two passwords don't match. Type them again.";
            // Only the confirm box is cleared on a mismatch; the first password stays for the next
            // try.
            _confirm.Text = "";
            _confirm.CallDeferred(Control.MethodName.GrabFocus);
            return;
        }
        Start(PendingAction.Register);
    }

    // Goes straight down the open connection when that exists, and only dials
    // otherwise.
    private void Start(PendingAction action)
    {
        // A second press while a request is pending is dropped. An empty username is dropped for
        // every action, and an empty password for every action except a token login, which sends
        // no password.
        if (_pending != PendingAction.None || _username.Text == "" ||
            (_password.Text == "" && action != PendingAction.TokenLogin)) return;
        _pending = action;
        SetBusy(true);
        if (_client.State == NetClient.ConnectionState.Connected) { SendPending(); return; }
        _status.Text = "Connecting…";
        // While the link is still opening, OnConnected sends the request. When ConnectTo fails at
        // once, the buttons come back and "Connecting…" stays on screen as the last status.
        if (_client.State == NetClient.ConnectionState.Disconnected && _client.ConnectTo(_defaultUrl) != Error.Ok) Done(null);
    }

    /// <summary>Test entry: what Create account does end to end (the two-step
    /// confirmation, then sending the request once the boxes match) without
    /// synthesising key presses the test runner may not deliver. Returns the
    /// status line left on screen.</summary>
    public string RegisterForTest(string name, string password, string again)
    {
        _username.Text = name;
        _password.Text = password;
        // The first call only opens the confirm box. The second call compares the confirm box with
        // the password and sends the request if they match.
        OnRegister();
        _confirm.Text = again;
        OnRegister();
        return _status.Text;
    }

    private void SendPending()
    {
        if (_pending == PendingAction.None) return;
        // A token login says whose account it is; the others say what they do.
        if (_pending == PendingAction.TokenLogin)
        {
            _status.Text = _switching ? "Switching to " + SwitchName + "…" : "Logging in as " + _rememberedName + "…";
            // _token is non-null here: every path that sets TokenLogin either has a saved or
            // switch token, or comes from UsesSavedLogin, which checks for one.
            _client.Send(new TokenLoginRequest(_token!));
            return;
        }
        _status.Text = _pending == PendingAction.Login ? "Logging in…" : "Creating account…";
        // Only a password login carries the remember choice. A register request never asks for a
        // remember token.
        if (_pending == PendingAction.Login) _client.Send(new LoginRequest(_username.Text, _password.Text, _remember.ButtonPressed));
        else _client.Send(new RegisterRequest(_username.Text, _password.Text));
    }

    private void OnMessage(IServerMessage message)
    {
        switch (message)
        {
            case RegisterResult r:
                if (r.Status == AuthStatus.Ok)
                {
                    // Hide the confirm box again, so the next login starts clean.
                    _confirmLabel.Visible = _confirm.Visible = false;
                    _confirm.Text = "";
                }
                Done(r.Status == AuthStatus.Ok ? "Account created. You can log in now."
                     : r.Status == AuthStatus.UpdateRequired ? _client.LastNoticeText ?? Describe(r.Status)
                     : Describe(r.Status));
                break;
            // Case order matters: the two switching cases must come before the plain LoginResult
            // cases, and each guarded case before the unguarded one, or a switch reply would be
            // handled as an ordinary login.
            case LoginResult l when l.Status == AuthStatus.Ok && _switching:
                // Switch-account succeeded: clear _pending, or the next
                // Connected re-sends the token.
                _switching = false;
                // Clearing _pending here matters: a later Connected event would otherwise send the
                // token again.
                _pending = PendingAction.None;
                LoggedIn?.Invoke(l.DisplayName, l.ResumeToken);
                break;
            case LoginResult l when _switching:
                // The switch token was refused: go back to this machine's
                // remembered login and say why.
                _switching = false;
                // Reloads the token saved for this server, so the form falls back to this
                // machine's remembered login and not the refused switch token.
                _token = RememberedLogin.TokenFor(RememberPath, _defaultUrl);
                Done(Describe(l.Status));
                break;
            case LoginResult l when l.Status == AuthStatus.Ok:
                _password.Text = "";
                // After a token login, TypedName is set to "", because no name was typed for this
                // session.
                TypedName = _pending == PendingAction.Login ? _username.Text : "";
                // Keep the remembered login when the box is ticked or it was the
                // login just used; otherwise forget it.
                if (l.RememberToken.Length > 0 && (_remember.ButtonPressed
                        || _pending == PendingAction.TokenLogin))
                {
                    RememberedLogin.Save(RememberPath, _defaultUrl, l.RememberToken);
                }
                else RememberedLogin.Forget(RememberPath);
                _pending = PendingAction.None;
                LoggedIn?.Invoke(l.DisplayName, l.ResumeToken);
                break;
            case LoginResult l:
            {
                // A ban or a version mismatch gets the server's own wording when
                // it sent one; everything else the standard sentence.
                bool serverWords = l.Status is AuthStatus.Banned or AuthStatus.UpdateRequired;
                if (_pending != PendingAction.TokenLogin)
                {
                    // After a refused password login the password box is emptied, so the next try
                    // starts with a fresh password.
                    _password.Text = "";
                    Done(serverWords ? _client.LastNoticeText ?? Describe(l.Status) : Describe(l.Status));
                    break;
                }
                // A remembered login that the server refused is dropped here, so
                // the next launch doesn't try the same dead token again: the
                // hint goes, the tick turns off, and the password form is right
                // there. A rate limit, a busy or already-logged-in reply, or a
                // version mismatch says nothing about the token, so it stays.
                if (l.Status is not (AuthStatus.RateLimited or AuthStatus.AlreadyAuthenticated
                        or AuthStatus.Busy or AuthStatus.UpdateRequired))
                {
                    RememberedLogin.Forget(RememberPath);
                    _token = null;
                    // SetPressedNoSignal keeps the Toggled handler from running a second Forget on
                    // top of the one just done.
                    _remember.SetPressedNoSignal(false);
                    ShowSavedHint();
                }
                string? notice = serverWords ? _client.LastNoticeText : null;
                string text = notice ?? (l.Status == AuthStatus.InvalidCredentials
                    ? "Your saved login has run out. Log in with your password."
                    : Describe(l.Status));
                Done(text);
                // Focus goes to the password box, since after a refused token the form is the way
                // in.
                _password.CallDeferred(Control.MethodName.GrabFocus);
                break;
            }
        }
    }

    private void Done(string? text)
    {
        // A null text keeps whatever status line is showing and only clears the pending action and
        // re-enables the form.
        _pending = PendingAction.None;
        SetBusy(false);
        if (text != null) _status.Text = text;
    }

    private void SetBusy(bool busy)
    {
        _loginButton.Disabled = busy;
        _registerButton.Disabled = busy;
        // The checkbox is locked along with the buttons, so the remember choice sent with a login
        // cannot change before its reply arrives.
        _remember.Disabled = busy;
    }

    /// <summary>
    /// Any status not listed here, including ones added later, falls to the generic server-problem
    /// sentence.
    /// </summary>
    private static string Describe(AuthStatus status) => status switch
    {
        AuthStatus.InvalidCredentials => "Wrong username or password.",
        AuthStatus.NameTaken => "That username is taken.",
        AuthStatus.InvalidUsername => "Usernames are 3-20 letters, digits or _.",
        AuthStatus.InvalidPassword => "Passwords need at least 8 characters and can't be your username.",
        AuthStatus.RateLimited => "Too many attempts. Wait a few minutes and try again.",
        AuthStatus.Busy => "Still working on your last request…",
        AuthStatus.AlreadyAuthenticated => "Already logged in.",
        AuthStatus.Banned => "This account is banned.",
        AuthStatus.NameNotAllowed => "That username isn't allowed. Please pick another.",
        AuthStatus.TooManyAccounts => "This computer or internet connection already has 3 accounts: log in with one of them.",
        AuthStatus.TooManyFromAddress => "Too many players are already playing from your internet connection (3 at most).",
        AuthStatus.UpdateRequired => "Your game is a different version from the server's. Get the new game from whoever hosts the server.",
        _ => "The server had a problem. Try again later.",
    };
}
