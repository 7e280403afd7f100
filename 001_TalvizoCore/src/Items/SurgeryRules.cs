/*
 * Turns surgery cases and numeric patient levels into display words, with a fallback word for any
 * value the switches don't name.
 */
namespace Talvizo.Core.Items;

/// <summary>Display names for surgery cases and the words for pulse, severity and pain levels.</summary>
public static class SurgeryRules
{
    /// <summary>
    /// Lists every SurgeryCase enum value once, when the class first loads.
    /// </summary>
    public static readonly IReadOnlyList<SurgeryCase> All = Enum.GetValues<SurgeryCase>();

    public const int MaxCuts = 9;

    /// <summary>
    /// Any case that is not listed gets "injury".
    /// </summary>
    public static string NameOf(SurgeryCase c) => c switch
    {
        SurgeryCase.CarCrash => "car crash",
        SurgeryCase.LavaBurn => "lava burn",
        SurgeryCase.Fall => "bad fall",
        SurgeryCase.FishHook => "fish hook",
        SurgeryCase.Frostbite => "frostbite",
        SurgeryCase.SnakeBite => "snake bite",
        SurgeryCase.KitchenFire => "kitchen fire",
        SurgeryCase.ScrapedKnee => "scraped knee",
        SurgeryCase.StubbedToe => "stubbed toe",
        SurgeryCase.Sunburn => "sunburn",
        SurgeryCase.SnowballFight => "snowball fight",
        SurgeryCase.CutFinger => "cut finger",
        _ => "injury"
    };

    /// <summary>
    /// A negative pulse or one above 2 falls to the discard arm and reads as Quick.
    /// </summary>
    public static string PulseWord(int pulse) => pulse switch
    {
        0 => "Stopped",
        1 => "Weak",
        2 => "Steady",
        _ => "Quick"
    };

    /// <summary>
    /// A level of 3 or more, or a negative level, gives Severe.
    /// </summary>
    public static string LevelWord(int level) => level switch
    {
        0 => "None",
        1 => "Light",
        2 => "Heavy",
        _ => "Severe"
    };

    /// <summary>
    /// For example, pain 5 matches no numbered arm and gives Awful.
    /// </summary>
    public static string PainWord(int pain) => pain switch
    {
        0 => "None",
        1 => "Mild",
        2 => "Bad",
        _ => "Awful"
    };
}
