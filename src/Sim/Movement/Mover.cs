using System.Numerics;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Movement;

/// <summary>
/// The character controller run by both the server and the client's prediction: walk, jump,
/// gravity, step-up, and collide-and-slide against walls and props.
/// </summary>
public static class Mover
{
    /// <summary>Horizontal speed of sliding off ground too steep to stand on.</summary>
    private const float SlideSpeed = 4f;

    /// <summary>
    /// Advances <paramref name="s"/> by <paramref name="dt"/> seconds. <paramref name="move"/> is
    /// the world XZ intent (length at most 1), scaled by the walk speed and
    /// <paramref name="speedScale"/> (slows, hastes; 0 roots).
    /// </summary>
    public static void Step(ref MoverState s, Vector2 move, bool jump, float speedScale, CollisionWorld world, MoveTuning tuning, float dt)
    {
        if (dt <= 0f) return;
        if (move.LengthSquared() > 1f) move = Vector2.Normalize(move);
        Vector3 p = s.Position, start = s.Position;
        float vy = s.Velocity.Y;
        bool grounded = s.Grounded;

        if (grounded && jump) { vy = tuning.JumpVelocity; grounded = false; }

        // Horizontal: sub-steps no longer than half the body radius, so walls are not tunnelled.
        Vector2 delta = move * (tuning.WalkSpeed * MathF.Max(0f, speedScale) * dt);
        int n = Math.Max(1, (int)MathF.Ceiling(delta.Length() / (tuning.BodyRadius * 0.5f)));
        for (int i = 0; i < n; i++)
        {
            Vector2 d = delta / n;
            if (!TryMove(ref p, ref grounded, d, world, tuning)
                && !TryMove(ref p, ref grounded, new Vector2(d.X, 0f), world, tuning))
                TryMove(ref p, ref grounded, new Vector2(0f, d.Y), world, tuning);
        }

        // Vertical.
        if (!grounded)
        {
            vy -= tuning.Gravity * dt;
            float dy = vy * dt;
            if (dy > 0f)
            {
                var head = p + new Vector3(0f, tuning.BodyHeight, 0f);
                if (world.RayCast(head, Vector3.UnitY, dy, out var ceiling)) { dy = ceiling.Distance; vy = 0f; }
                p.Y += dy;
            }
            else if (world.GroundBelow(p.X, p.Z, p.Y + tuning.StepHeight, tuning.StepHeight - dy, out float g, out var nrm))
            {
                p.Y = g;
                vy = 0f;
                if (nrm.Y >= tuning.MinGroundNormalY) grounded = true;
                else Slide(ref p, nrm, world, tuning, dt);
            }
            else p.Y += dy;
        }
        else vy = 0f;

        // Stay inside the map.
        p.X = Math.Clamp(p.X, world.BoundsMin.X + tuning.BodyRadius, MathF.Max(world.BoundsMin.X + tuning.BodyRadius, world.BoundsMax.X - tuning.BodyRadius));
        p.Z = Math.Clamp(p.Z, world.BoundsMin.Z + tuning.BodyRadius, MathF.Max(world.BoundsMin.Z + tuning.BodyRadius, world.BoundsMax.Z - tuning.BodyRadius));

        s.Position = p;
        s.Velocity = new Vector3((p.X - start.X) / dt, vy, (p.Z - start.Z) / dt);
        s.Grounded = grounded;
    }

    /// <summary>
    /// One horizontal sub-step: push out of walls, then follow the ground (up a step, down a
    /// slope, or off an edge). False when the ground ahead is too steep to climb.
    /// </summary>
    private static bool TryMove(ref Vector3 p, ref bool grounded, Vector2 d, CollisionWorld world, MoveTuning tuning)
    {
        float minNy = tuning.MinGroundNormalY;
        var c = new Vector3(p.X + d.X, p.Y, p.Z + d.Y);
        world.ResolveBody(ref c, tuning.BodyRadius, c.Y + tuning.StepHeight, c.Y + tuning.BodyHeight, minNy);
        if (grounded)
        {
            if (world.GroundBelow(c.X, c.Z, c.Y + tuning.StepHeight, tuning.StepHeight * 2f, out float g, out var n))
            {
                if (n.Y < minNy)
                {
                    if (g > p.Y + 0.01f) return false;    // too steep to walk up
                    grounded = false;                     // ran onto a steep drop: fall and slide
                }
                else if (g > c.Y)
                {
                    // Step up, if the body fits at the new height.
                    var up = new Vector3(c.X, g, c.Z);
                    if (!world.BodyFits(up, tuning.BodyRadius, g + tuning.StepHeight, g + tuning.BodyHeight, minNy)) return false;
                }
                c.Y = g;
            }
            else grounded = false;                        // walked off an edge
        }
        p = c;
        return true;
    }

    /// <summary>Moves off ground too steep to stand on, down its slope.</summary>
    private static void Slide(ref Vector3 p, Vector3 normal, CollisionWorld world, MoveTuning tuning, float dt)
    {
        var downhill = new Vector2(normal.X, normal.Z);
        if (downhill.LengthSquared() < 1e-8f) return;
        downhill = Vector2.Normalize(downhill) * (SlideSpeed * dt);
        var c = new Vector3(p.X + downhill.X, p.Y, p.Z + downhill.Y);
        world.ResolveBody(ref c, tuning.BodyRadius, c.Y + tuning.StepHeight, c.Y + tuning.BodyHeight, tuning.MinGroundNormalY);
        p = c;
    }
}
