/*
 * Simulates the player's survival meters on each Update, which runs fixed-order steps: shelter,
 * wetness, cold, darkness, environment, hunger, energy, health damage, happiness. Later steps read
 * what earlier ones just wrote: shelter feeds wetness and cold, and the intensities plus exposure
 * feed the environment meter, which drives delayed health damage. Eat, Heal and TakeDamage change
 * meters directly between updates. The world is read only to test for solid blocks above the
 * player.
 */
using System;
using Microsoft.Xna.Framework;
using Buildaria.World;

namespace Buildaria.Core
{
    /// <summary>
    /// Player survival stats: wet, cold, dark, environment, hunger, energy, health, happiness.
    /// Biome-agnostic; temperature and light are provided externally (by screen / world).
    /// </summary>
    public class PlayerStats
    {
        // --- Current values (0..1 for intensities, 0..max for HP) ---
        public float Health { get; set; } = 100f;
        public float MaxHealth { get; } = 100f;

        public float Hunger { get; set; } = 100f;
        public float MaxHunger { get; } = 100f;

        public float Energy { get; set; } = 100f;
        public float MaxEnergy { get; } = 100f;

        /// <summary>
        /// A 0..100 comfort meter that eases toward a target built from the penalties below instead
        /// of jumping to it.
        /// </summary>
        public float Environment { get; private set; } = 100f;

        public float Wet01 { get; private set; }
        public float Cold01 { get; private set; }
        public float Dark01 { get; private set; }
        public float Sheltered01 { get; private set; }
        public float Exposed01 => 1f - Sheltered01;

        /// <summary>Cold including the chilling effect of wetness. Used for display & env.</summary>
        public float EffectiveCold01 => Math.Clamp(Cold01 + Wet01 * 0.6f, 0f, 1f);

        public float Happiness { get; private set; } = 1f;

        // --- External inputs (set by Screen each frame before Update) ---
        public bool IsRaining { get; set; }
        public bool IsInWater { get; set; }
        public float NearHeat01 { get; set; }
        public bool IsMoving { get; set; }
        public bool IsRunning { get; set; }
        public bool IsMining { get; set; }
        public float AmbientTempF { get; set; } = 70f;
        public float LocalLight01 { get; set; } = 1f;

        // --- Internal ---
        private float _dangerTimer;

        // Wetness rates (per second)
        private const float WET_GAIN_RAIN = 0.06f;
        /// <summary>
        /// In water, wetness fills in 5 seconds (1 / 0.2); rain alone takes about 17 seconds.
        /// </summary>
        private const float WET_GAIN_WATER = 0.2f;
        private const float WET_DRY_BASE = 0.03f;
        private const float WET_DRY_HEAT_BONUS = 0.08f;
        private const float WET_EXPOSED_DRY_MULT = 0.5f;

        // Cold: no cold at or above 60°F, full cold at or below 10°F.
        private const float IDEAL_F = 72f;
        /// <summary>
        /// Between these two temperatures cold rises linearly over the 50-degree span, which is the
        /// divisor used in UpdateCold.
        /// </summary>
        private const float COLD_START_F = 60f;
        private const float COLD_FULL_F = 10f;

        // Dark
        private const float COMFORT_LIGHT = 0.3f;
        private const float DARK_RAMP_SPEED = 1.2f;
        private const float DARK_CLEAR_SPEED = 1.8f;

        // Environment: 100 - (sum of penalties) = env.
        private const float P_COLD = 55f;
        private const float P_WET = 35f;
        private const float P_DARK = 25f;
        private const float P_EXPOSED = 15f;
        /// <summary>
        /// The meter falls twice as fast as it rises, and UpdateEnvironment slows the rise further
        /// above 80.
        /// </summary>
        private const float ENV_DROP_RATE = 16f;
        private const float ENV_RISE_RATE = 8f;

        /// <summary>
        /// Below 15 the player is in danger and below 5 critical; damage starts only after 3
        /// seconds continuously in danger.
        /// </summary>
        private const float DANGER_ENV = 15f;
        private const float CRITICAL_ENV = 5f;
        private const float DANGER_DELAY = 3f;
        private const float DMG_DANGER = 2f;
        private const float DMG_CRITICAL = 6f;

        // Hunger
        private const float HUNGER_DRAIN_RATE = 0.25f;   // per second, so 400s from 100→0 idle

        // Energy
        private const float ENERGY_DRAIN_IDLE = 0.1f;
        private const float ENERGY_DRAIN_WALKING = 0.2f;
        private const float ENERGY_DRAIN_RUNNING = 0.8f;
        private const float ENERGY_DRAIN_MINING = 0.5f;
        private const float ENERGY_REGEN_RATE = 0.8f;

        private readonly GameWorld _world;

        public PlayerStats(GameWorld world)
        {
            _world = world;
        }

        /// <summary>Raised when health decreases due to taking damage.</summary>
        public event Action OnDamaged;

        /// <summary>Applies direct damage (bypasses environment damage). Fires OnDamaged.</summary>
        public void TakeDamage(float amount)
        {
            // Zero or negative amounts are ignored, so OnDamaged fires only here; environment and
            // starvation losses never raise it.
            if (amount <= 0f) return;
            Health = Math.Clamp(Health - amount, 0f, MaxHealth);
            OnDamaged?.Invoke();
        }

        /// <summary>Restores character to full health, hunger, energy; resets env/shelter meters. Used when player respawns after death.</summary>
        public void ResetToFull()
        {
            Health = MaxHealth;
            Hunger = MaxHunger;
            Energy = MaxEnergy;
            Environment = 100f;
            Wet01 = Cold01 = Dark01 = Sheltered01 = 0f;
            _dangerTimer = 0f;
        }

        public void Update(float deltaTime, Vector2 playerPosition, float playerWidth, float playerHeight)
        {
            // Order matters: shelter must be current before wetness and cold read it, the
            // environment needs this update's intensities, and the clamp in UpdateHealthDamage
            // also catches the unclamped starvation loss from UpdateHunger.
            UpdateShelter(playerPosition, playerWidth);
            UpdateWetness(deltaTime);
            UpdateCold(deltaTime);
            UpdateDarkness(deltaTime);
            UpdateEnvironment(deltaTime);
            UpdateHunger(deltaTime);
            UpdateEnergy(deltaTime);
            UpdateHealthDamage(deltaTime);
            UpdateHappiness();
        }

        // ────────────────────────────────────────────────
        //  Shelter: scan upward for solid front block
        // ────────────────────────────────────────────────

        private void UpdateShelter(Vector2 playerPosition, float playerWidth)
        {
            // Samples one column at the player's horizontal centre, starting from the row that
            // holds the top edge.
            int cx = (int)(playerPosition.X + playerWidth / 2f);
            int top = (int)playerPosition.Y;

            bool covered = false;
            // Checks up to 10 rows above, stopping early at row 0, so a roof more than 10 blocks
            // up gives no shelter.
            for (int y = top - 1; y >= Math.Max(0, top - 10); y--)
            {
                var block = _world.GetBlock(BlockLayer.Front, cx, y);
                if (BlockProperties.IsSolid(block))
                {
                    covered = true;
                    break;
                }
            }

            float target = covered ? 1f : 0f;
            // The step is a fixed 0.032 per call, not scaled by deltaTime, so going from fully
            // exposed to fully sheltered takes about 32 calls.
            Sheltered01 = MoveToward(Sheltered01, target, 0.032f);
        }

        // ────────────────────────────────────────────────
        //  Wetness
        // ────────────────────────────────────────────────

        private void UpdateWetness(float dt)
        {
            // Water wins over rain, and rain wets only while less than half sheltered; otherwise
            // the player dries.
            if (IsInWater)
                Wet01 += WET_GAIN_WATER * dt;
            else if (IsRaining && Sheltered01 < 0.5f)
                Wet01 += WET_GAIN_RAIN * dt;
            else
            {
                float dryRate = WET_DRY_BASE + WET_DRY_HEAT_BONUS * NearHeat01;
                if (Sheltered01 < 0.5f)
                    dryRate *= WET_EXPOSED_DRY_MULT; // slower drying when exposed to wind
                // Example: exposed with no heat dries at 0.015 per second, about 67 seconds from
                // soaked; sheltered beside full heat dries at 0.11.
                Wet01 -= dryRate * dt;
            }

            Wet01 = Math.Clamp(Wet01, 0f, 1f);
        }

        // ────────────────────────────────────────────────
        //  Cold (temperature-driven)
        //  0 at or above 60°F, rising linearly to 1 at 10°F or colder.
        // ────────────────────────────────────────────────

        private void UpdateCold(float dt)
        {
            float target;

            // Example: 35°F gives (60-35)/50 = 0.5; full shelter scales that by 0.6 to 0.3, and
            // NearHeat01 of 0.5 scales it by 0.65 to 0.195.
            if (AmbientTempF >= COLD_START_F)
                target = 0f;
            else if (AmbientTempF <= COLD_FULL_F)
                target = 1f;
            else
                target = (COLD_START_F - AmbientTempF) / 50f;

            target *= Lerp(1f, 0.6f, Sheltered01);    // near-shelter = warmer
            target *= 1f - 0.7f * NearHeat01;         // heat reduces cold

            Cold01 = MoveToward(Cold01, target, 0.8f * dt);
        }

        // ────────────────────────────────────────────────
        //  Darkness (light-driven)
        // ────────────────────────────────────────────────

        private void UpdateDarkness(float dt)
        {
            // Example: light 0.15 is half the comfort level, giving a target of 0.5; any light at
            // or above 0.3 targets zero.
            float target = LocalLight01 >= COMFORT_LIGHT
                ? 0f
                : 1f - (LocalLight01 / COMFORT_LIGHT);

            // Darkness steps at a fixed speed in the target's direction and is bounded only by the
            // clamp; it clears faster than it builds.
            if (target > Dark01)
                Dark01 += DARK_RAMP_SPEED * dt;
            else
                Dark01 -= DARK_CLEAR_SPEED * dt;

            Dark01 = Math.Clamp(Dark01, 0f, 1f);
        }

        // ────────────────────────────────────────────────
        //  Environment Meter
        // ────────────────────────────────────────────────

        private void UpdateEnvironment(float dt)
        {
            // Wetness counts twice, once inside EffectiveCold01 and once on its own. Example:
            // effective cold 0.5, wet 0.2, no dark, fully exposed gives 27.5 + 7 + 0 + 15 = 49.5,
            // a target of 50.5.
            float penalty = P_COLD * EffectiveCold01
                          + P_WET * Wet01
                          + P_DARK * Dark01
                          + P_EXPOSED * Exposed01;

            float target = Math.Clamp(100f - penalty, 0f, 100f);

            float rate;
            if (target < Environment)
            {
                rate = ENV_DROP_RATE;
            }
            else
            {
                rate = ENV_RISE_RATE;
                // Above 80 the rise slows to 4.8 per second, so the last stretch toward full
                // comfort takes longer.
                if (Environment > 80f) rate *= 0.6f;
            }

            Environment = MoveToward(Environment, target, rate * dt);
        }

        // ────────────────────────────────────────────────
        //  Hunger
        // ────────────────────────────────────────────────

        private void UpdateHunger(float dt)
        {
            float mult = 1f;
            // Running beats walking, and mining lifts the multiplier to at least 2 even when
            // standing still.
            if (IsRunning) mult = 2f;
            else if (IsMoving) mult = 1.5f;
            if (IsMining) mult = Math.Max(mult, 2f);

            Hunger -= HUNGER_DRAIN_RATE * mult * dt;
            Hunger = Math.Clamp(Hunger, 0f, MaxHunger);

            // A percentage keeps the 96 and 85 thresholds valid whatever MaxHunger is; at 96% or
            // more health regains 10% of MaxHealth per second, and at zero hunger it loses 1 per
            // second without a clamp here.
            float hungerPct = Hunger / MaxHunger * 100f;

            // Well fed: 96%+ hunger = health regen
            if (hungerPct >= 96f)
                Health = Math.Clamp(Health + MaxHealth * 0.1f * dt, 0f, MaxHealth);
            else if (hungerPct >= 85f)
                Health = Math.Clamp(Health + MaxHealth * 0.05f * dt, 0f, MaxHealth); // 5% health/sec

            // Starving: 0% hunger = health drain
            if (Hunger <= 0f)
                Health -= 1f * dt;
        }

        // ────────────────────────────────────────────────
        //  Energy
        // ────────────────────────────────────────────────

        private void UpdateEnergy(float dt)
        {
            // Activities are exclusive and mining takes precedence; only an idle player with
            // hunger above 20 regenerates, while an idle hungry one slowly drains.
            if (IsMining)
                Energy -= ENERGY_DRAIN_MINING * dt;
            else if (IsRunning)
                Energy -= ENERGY_DRAIN_RUNNING * dt;
            else if (IsMoving)
                Energy -= ENERGY_DRAIN_WALKING * dt;
            else if (Hunger > 20f)
                Energy += ENERGY_REGEN_RATE * dt;
            else
                Energy -= ENERGY_DRAIN_IDLE * dt;

            Energy = Math.Clamp(Energy, 0f, MaxEnergy);
        }

        // ────────────────────────────────────────────────
        //  Health damage from extreme environment
        // ────────────────────────────────────────────────

        private void UpdateHealthDamage(float dt)
        {
            // The timer grows only while continuously in danger; any update at or above 15 resets
            // it to zero.
            if (Environment < DANGER_ENV)
                _dangerTimer += dt;
            else
                _dangerTimer = 0f;

            // Example: entering danger starts damage after 3 seconds, then 2 health per second, or
            // 6 while below 5.
            if (_dangerTimer > DANGER_DELAY)
            {
                if (Environment < CRITICAL_ENV)
                    Health -= DMG_CRITICAL * dt;
                else
                    Health -= DMG_DANGER * dt;
            }

            Health = Math.Clamp(Health, 0f, MaxHealth);
        }

        // ────────────────────────────────────────────────
        //  Happiness (weighted mix of the other stats)
        // ────────────────────────────────────────────────

        private void UpdateHappiness()
        {
            float hPct = Health / MaxHealth;
            float fPct = Hunger / MaxHunger;
            float ePct = Energy / MaxEnergy;
            float envPct = Environment / 100f;

            // The weights sum to 1, so mix is 0..1 when every meter is in range; all meters at
            // half gives 0.5 and happiness 0.85.
            float mix = hPct * 0.3f + fPct * 0.25f + ePct * 0.25f + envPct * 0.2f;
            Happiness = Lerp(0.7f, 1f, mix);
        }

        // ────────────────────────────────────────────────
        //  Display helpers for icons
        // ────────────────────────────────────────────────

        public bool ShowColdIcon => EffectiveCold01 > 0.15f;
        public bool ShowWetIcon => Wet01 > 0.15f;
        public bool ShowDarkIcon => Dark01 > 0.15f;
        /// <summary>
        /// Exposure alone does not show the icon; rain or noticeable cold is also needed.
        /// </summary>
        public bool ShowExposedIcon => Exposed01 > 0.5f && (IsRaining || EffectiveCold01 > 0.2f);

        public float ColdIconIntensity => Math.Clamp(EffectiveCold01, 0f, 1f);
        public float WetIconIntensity => Wet01;
        public float DarkIconIntensity => Dark01;
        public float ExposedIconIntensity => Exposed01;

        public bool IsDangerZone => Environment < DANGER_ENV;
        public bool IsCriticalZone => Environment < CRITICAL_ENV;
        public bool IsTakingEnvDamage => _dangerTimer > DANGER_DELAY;

        // ────────────────────────────────────────────────
        //  External actions
        // ────────────────────────────────────────────────

        public void Eat(float hungerRestore, float energyRestore = 0f)
        {
            Hunger = Math.Clamp(Hunger + hungerRestore, 0f, MaxHunger);
            Energy = Math.Clamp(Energy + energyRestore, 0f, MaxEnergy);
        }

        public void Heal(float amount)
        {
            Health = Math.Clamp(Health + amount, 0f, MaxHealth);
        }

        public bool IsDead => Health <= 0f;

        // ────────────────────────────────────────────────
        //  Helpers
        // ────────────────────────────────────────────────

        private static float MoveToward(float current, float target, float maxDelta)
        {
            // Snaps to the target when within one step, so the value lands on it exactly instead
            // of overshooting. Example: 0.2 toward 1 with step 0.032 gives 0.232.
            if (Math.Abs(target - current) <= maxDelta)
                return target;
            return current + Math.Sign(target - current) * maxDelta;
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Math.Clamp(t, 0f, 1f);
        }
    }
}
