using System;

namespace Talvizo.Core.Protocol;

/// <summary>
/// One remembered chat line: what was said, where and when, so staff can go
/// back and read what actually passed between two accounts.
/// </summary>
public readonly record struct ChatLogLine(DateTimeOffset At, string Where, string Text);
