/*
 * Holds one snapshot of a patient as an immutable record, so any change means making a new copy
 * with a with expression.
 */
namespace Talvizo.Core.Items;

/// <summary>The patient right now.</summary>
public sealed record PatientState
{
    /// <summary>
    /// The default of 2 reads as Steady in SurgeryRules.PulseWord, and 0 reads as Stopped.
    /// </summary>
    public int Pulse { get; init; } = 2;
    public int Bleeding { get; init; }
    public int Pain { get; init; }
    public int Awake { get; init; } = 2;
    public int Temperature { get; init; } = 370;
    public bool Dirty { get; init; }
    public int Bones { get; init; }
    public int Burns { get; init; }
    public int Frozen { get; init; }
    public bool Venom { get; init; }
    public bool Hook { get; init; }
    public int StitchesNeeded { get; init; }
    public int Stitches { get; init; }
    public int Cuts { get; init; }
    public int StoppedFor { get; init; }
}
