/*
 * Checks the limb rotations CharacterAnimator produces for each clip. The helper samples poses at
 * absolute times after a switch from Idle. Walk and Climb swing each arm against its leg and
 * mirror after half a cycle. Walk swings wider at a higher Speed. Idle moves both arms together
 * and never the legs. Jump lifts the arms past level and bends the legs opposite ways.
 */
using Buildaria.Character;
using Buildaria.Character.Animations;

namespace Buildaria.Tests;

public class CharacterAnimationTests
{
    /// <summary>
    /// Sets up the animator as Player.LoadContent does, switches to the clip and returns its pose
    /// at each of the given times (seconds since the switch), with the pose's Speed as Player sets it.
    /// </summary>
    private static CharacterPose[] Poses(string clip, float speed, params float[] times)
    {
        var animator = new CharacterAnimator();
        animator.Register(new IdleAnimation());
        animator.Register(new WalkAnimation());
        animator.Register(new JumpAnimation());
        animator.Register(new ClimbAnimation());
        // Idle plays first, so the tested clip starts from a switch rather than from nothing.
        animator.Play("Idle");
        animator.Play(clip);
        float elapsed = 0f;
        return times.Select(t =>
        {
            // Update gets the gap since the previous sample. For times 0.1 and 0.4125 that is 0.1,
            // then 0.3125.
            animator.Update(t - elapsed);
            elapsed = t;
            // Each sample gets a new pose with Speed set before GetPose; the running test shows
            // that Walk's swing depends on this speed.
            var pose = new CharacterPose { Speed = speed };
            animator.GetPose(pose);
            return pose;
        }).ToArray();
    }

    [Theory]
    [InlineData("Walk", 0.3125f)]
    [InlineData("Climb", 0.3f)]
    public void Arms_and_legs_swing_opposite_and_swap_sides_each_half_cycle(string clip, float halfCycle)
    {
        // Two samples half a cycle apart. Walk's half cycle of 0.3125 s gives a 0.625 s cycle;
        // Climb's gives 0.6 s.
        var poses = Poses(clip, 4f, 0.1f, 0.1f + halfCycle);
        // Left minus right per limb pair: its sign tells which side leads, and a half cycle later
        // it must be negated to 3 decimals.
        float[] arms = poses.Select(p => p.LeftArmRotX - p.RightArmRotX).ToArray();
        float[] legs = poses.Select(p => p.LeftLegRotX - p.RightLegRotX).ToArray();

        Assert.True(arms[0] * legs[0] < 0f, "each arm swings against the leg on its side");
        Assert.Equal(-arms[0], arms[1], 3);
        Assert.Equal(-legs[0], legs[1], 3);
    }

    [Fact]
    public void Walk_swings_wider_when_running()
    {
        // The same moment, 0.1 s, at speed 4 and at speed 7.
        float walk = Poses("Walk", 4f, 0.1f)[0].LeftLegRotX, run = Poses("Walk", 7f, 0.1f)[0].LeftLegRotX;
        Assert.True(Math.Abs(run) > Math.Abs(walk) && walk != 0f);
    }

    [Fact]
    public void Idle_sways_both_arms_slightly_with_the_breath_and_keeps_the_legs_still()
    {
        // Samples 1.5 s apart, where the breath has the arms on opposite sides. Each arm stays
        // within 0.01 to 0.1 rad of rest.
        var poses = Poses("Idle", 0f, 0.75f, 2.25f);
        foreach (var p in poses)
        {
            Assert.Equal(p.LeftArmRotX, p.RightArmRotX);
            Assert.InRange(Math.Abs(p.LeftArmRotX), 0.01f, 0.1f);
            Assert.Equal(0f, p.LeftLegRotX);
            Assert.Equal(0f, p.RightLegRotX);
        }
        Assert.True(poses[0].LeftArmRotX * poses[1].LeftArmRotX < 0f);
    }

    [Fact]
    public void Jump_raises_the_arms_above_level_and_bends_the_legs()
    {
        // At 0.05 s the arms are below -0.1 but at least 0.1 short of their 0.5 s rotation. By 0.5
        // s they are past -π/2.
        var poses = Poses("Jump", 4f, 0.05f, 0.5f);
        Assert.InRange(poses[0].LeftArmRotX, poses[1].LeftArmRotX + 0.1f, -0.1f);
        Assert.True(poses[1].LeftArmRotX < -MathF.PI / 2f && poses[1].RightArmRotX < -MathF.PI / 2f);
        Assert.True(poses[1].LeftLegRotX < 0f && poses[1].RightLegRotX > 0f);
    }
}
