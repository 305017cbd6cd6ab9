/*
 * Keeps a perspective camera at a fixed yaw and pitch, orbiting a focus point that trails the
 * player's feet plus a look-ahead toward the aim. Update eases a ground anchor height, moves the
 * focus on a critically damped spring and eases the distance toward the zoom target, then rebuilds
 * View and Position. Snap jumps straight to the target without easing. Projection is set only in
 * OnViewportChanged, and the class also converts screen points to world rays and world positions
 * to screen points.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Camera;



public sealed class FollowCamera
{
    public const float FairDistance = 18.25f;

    public float Yaw { get; set; }= MathHelper.ToRadians(45f);
    public float Pitch { get; set; }= MathHelper.ToRadians(58f);

    public float Distance { get; private set; }= FairDistance;
    public float MinDistance { get; set; }= FairDistance;
    public float MaxDistance { get; set; }= FairDistance;
    public float FieldOfView { get; set; }= MathHelper.ToRadians(45f);
    public float LookAheadMax { get; set; } = 2.5f;

    public Matrix View { get; private set; }
    public Matrix Projection { get; private set; }

    public Vector3 Position { get; private set; }
    public Vector3 Focus => _focus;

    Vector3 _focus;
    Vector3 _focusVel;

    float _targetDistance = FairDistance;
    float _aspect = 16f / 9f;
    float _anchorY;
    public int TopInset { get; set; }

    public FollowCamera(GraphicsDevice gd, Vector3 start)
    {
        _focus = start;
        _anchorY = start.Y;

        OnViewportChanged(gd);
        Rebuild();
    }

    public void OnViewportChanged(GraphicsDevice gd)
    {
        var vp = gd.Viewport;
        _aspect = vp.Height > 0 ? vp.Width / (float)vp.Height : 16f / 9f;
        Projection = Matrix.CreatePerspectiveFieldOfView(FieldOfView, _aspect, 0.1f, 300f);
    }

    public void Reframe()
    {

    }

    Matrix ViewFor(Vector3 focus, float distance)
    {
        // Offset from the focus toward the camera. At pitch 58° and distance 18.25 the camera sits
        // about 15.5 above and 9.7 out horizontally, aimed at a point 0.9 above the focus.
        var back = new Vector3(MathF.Sin(Yaw) * MathF.Cos(Pitch), MathF.Sin(Pitch), MathF.Cos(Yaw) * MathF.Cos(Pitch)) * distance;
        var f = focus + new Vector3(0, 0.9f, 0);
        return Matrix.CreateLookAt(f + back, f, Vector3.Up);
    }

    public void Zoom(float steps)
    {
        // Each step multiplies the target distance by 0.9. With both limits at their FairDistance
        // defaults, the clamp holds it at 18.25.
        _targetDistance = MathHelper.Clamp(_targetDistance * MathF.Pow(0.90f, steps), MinDistance, MaxDistance);
    }
    public void ResetZoom() { _targetDistance = MaxDistance; }

    public void SetDistance(float d)
    {
        _targetDistance = MathHelper.Clamp(d, MinDistance, MaxDistance);
        Distance = _targetDistance;
    }

    public void Snap(Vector3 feet, float groundY)
    {
        _anchorY = groundY;
        Distance = _targetDistance;
        _focus = new Vector3(feet.X, _anchorY, feet.Z);
        _focusVel = Vector3.Zero;
        Rebuild();
    }



    public void Update(float dt, Vector3 feet, float groundY, Vector2 aimOffset)
    {
        var k = groundY > _anchorY ? 10f : 6f;
        // The anchor climbs faster (rate 10) than it falls (rate 6). At 60 fps a fall closes about
        // 9.5% of the gap per frame.
        _anchorY += (groundY - _anchorY) * (1f - MathF.Exp(-k * dt));


        var look = aimOffset;

        var len = look.Length();
        if (len > 0.001f) 
            look *= MathF.Min(len * 0.25f, LookAheadMax) / len;

        var target = new Vector3(feet.X + look.X, _anchorY, feet.Z + look.Y);

        float omega = 12f;
        var delta = _focus - target;
        float e = MathF.Exp(-omega * dt);
        // A closed-form critically damped spring step with stiffness 12. It stays stable at any
        // frame time and settles without oscillating.
        var temp = (_focusVel + omega * delta) * dt;
        _focusVel = (_focusVel - omega * temp) * e;
        _focus = target + (delta + temp) * e;

        Distance += (_targetDistance - Distance) * (1f - MathF.Exp(-10f * dt));
        Rebuild();
    }

    void Rebuild()
    {
        View = ViewFor(_focus, Distance);
        Position = Matrix.Invert(View).Translation;
    }

    public Vector2 ForwardXZ => Vector2.Normalize(new Vector2(-MathF.Sin(Yaw), -MathF.Cos(Yaw)));
    public Vector2 RightXZ => new Vector2(-ForwardXZ.Y, ForwardXZ.X);
    public Ray ScreenRay(Vector2 screen, Viewport vp)
    {
        var near = vp.Unproject(new Vector3(screen, 0), Projection, View, Matrix.Identity);
        var far = vp.Unproject(new Vector3(screen, 1), Projection, View, Matrix.Identity);
        return new Ray(near, Vector3.Normalize(far - near));
    }

    public Vector2? WorldToScreen(Vector3 world, Viewport vp)
    {
        var v = vp.Project(world, Projection, View, Matrix.Identity);
        // A depth outside 0..1 means the point is behind the near plane or past the far plane, so
        // no screen position is returned.
        if (v.Z < 0f || v.Z > 1f)
        {
            return null;
        }
        return new Vector2(v.X, v.Y);
    }


}
