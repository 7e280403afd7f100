/*
 * Tracks a player's health under lava: each Update call advances time, dealing damage on a
 * repeating countdown while in lava and restoring full health after a long enough spell out of it.
 * A dead player's Update does nothing until Respawn resets health and both timers.
 */
namespace Talvizo.Core.Players;

public sealed class PlayerVitals
{
    private readonly HazardSettings _settings;
    private double _untilNextTick;
    private double _safeSeconds;

    public int Health { get; private set; }
    public bool IsDead => Health <= 0;

    public PlayerVitals(HazardSettings? settings = null)
    {
        _settings = settings ?? HazardSettings.Default;
        if (_settings.MaxHealth < 1 || _settings.LavaTickDamage < 1 || _settings.LavaTickSeconds <= 0 || _settings.RecoverAfterSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(settings), "Hazard settings must be positive.");
        Health = _settings.MaxHealth;
    }

    public VitalsEvent Update(double deltaSeconds, bool touchingLava, int? damage = null)
    {
        if (IsDead)
            return VitalsEvent.None;
        if (deltaSeconds < 0 || double.IsNaN(deltaSeconds))
            throw new ArgumentOutOfRangeException(nameof(deltaSeconds));

        if (!touchingLava)
        {
            _untilNextTick = Math.Max(0, _untilNextTick - deltaSeconds);
            _safeSeconds += deltaSeconds;
            if (_safeSeconds >= _settings.RecoverAfterSeconds)
                Health = _settings.MaxHealth;
            return VitalsEvent.None;
        }

        _safeSeconds = 0;
        _untilNextTick -= deltaSeconds;
        if (_untilNextTick > 0)
            return VitalsEvent.None;

        // A fresh countdown starts at 0, so first contact hurts at once: with a 0.5 s tick and a
        // 0.2 s delta it goes to -0.2, deals damage, then becomes 0.3.
        _untilNextTick += _settings.LavaTickSeconds;
        // A delta longer than one tick still deals only one hit, then waits a full interval.
        if (_untilNextTick <= 0)
            _untilNextTick = _settings.LavaTickSeconds;
        Health = Math.Max(0, Health - (damage ?? _settings.LavaTickDamage));
        return IsDead ? VitalsEvent.Died : VitalsEvent.Damaged;
    }

    public void Respawn()
    {
        Health = _settings.MaxHealth;
        _untilNextTick = 0;
        _safeSeconds = 0;
    }
}
