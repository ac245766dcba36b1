// Stand-in for the game's deterministic physics (DetPhysics and its bodies): platforms are boxes (rounded
// rectangles of radius 0), raycasts are real geometry against them, bodies fall and land. Only what the plug-in
// and the stand-in game call.
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// Imitates a deterministic fixed-point physics layer in which platforms are axis-aligned boxes
/// held by DPhysicsRoundedRect, and StickyRoundedRectangle derives closest points, outward normals
/// and slab raycasts from them. BoplBody.Step applies gravity and moves the body. It then pushes
/// the body out to its radius along the normal of each box it overlaps, removes velocity into that
/// box, and returns as ground any box whose normal points mostly up. DetPhysics scans the scene on
/// every call and keeps the nearest hit whose layer passes the mask. PhysicsList wraps a fresh
/// array on each access.
/// </summary>
public class GameBehaviour : MonoBehaviour
{
    public bool IsDestroyed => destroyed;
}

public class FixTransform : GameBehaviour { }

public interface IPlayerIdHolder { int GetPlayerId(); }

public class BoplBody : GameBehaviour
{
    public Vec2 position, velocity;
    public Fix gravityScale = Fix.One;
    public Fix radius = (Fix)0.5;
    public bool HasBeenInitialized = true;

    public static readonly Fix Gravity = (Fix)30L;

    // One step: gravity, move, then out of any platform it sank into. Returns the ground it rests on.
    public StickyRoundedRectangle Step(Fix dt)
    {
        velocity = velocity - Vec2.up * (Gravity * gravityScale * dt);
        position = position + velocity * dt;
        StickyRoundedRectangle ground = null;
        foreach (StickyRoundedRectangle p in Object.FindObjectsOfType<StickyRoundedRectangle>())
        {
            Vec2 c = p.GetClosestPoint(position);
            Vec2 n = p.currentNormal(c);
            Vec2 d = position - c;
            bool inside = p.rr.Inside(position);
            if (!inside && Vec2.SqrMagnitude(d) >= radius * radius) continue;
            position = c + n * radius;
            Fix into = Vec2.Dot(velocity, n);
            if (into < Fix.Zero) velocity = velocity - n * into;
            if (n.y > (Fix)0.5) ground = p;
        }
        return ground;
    }
}

public class DPhysicsRoundedRect : GameBehaviour
{
    public Vec2 position, halfSize;
    public bool initHasBeenCalled = true;
    public int layer => gameObject.layer;
    public PhysicsParent GetPhysicsParent() => new PhysicsParent { fixTrans = GetComponent<FixTransform>(), instanceId = GetHashCode() };
    public bool Inside(Vec2 p) => Fix.Abs(p.x - position.x) < halfSize.x && Fix.Abs(p.y - position.y) < halfSize.y;
}

public class DPhysicsCircle : GameBehaviour
{
    public int layer => gameObject.layer;
    public Vec2 center => GetComponent<BoplBody>().position;
}

public class DPhysicsBox : DPhysicsCircle { }

public struct PhysicsParent { public FixTransform fixTrans; public int instanceId; }

public class PhysicsList<T> where T : GameBehaviour
{
    public T[] colliders;
    public PhysicsParent[] physicsParents;
    public int Length => colliders.Length;
    public PhysicsList(T[] all)
    {
        colliders = all;
        physicsParents = all.Select(c => new PhysicsParent { fixTrans = c.GetComponent<FixTransform>(), instanceId = c.GetHashCode() }).ToArray();
    }
    public bool ContainsParent(int instanceId) => physicsParents.Any(p => p.instanceId == instanceId);
}

public struct RaycastInformation
{
    public PhysicsParent pp;
    public Vec2 nearPos;
    public Fix nearDist;
    public static explicit operator bool(RaycastInformation r) => r.pp.fixTrans != null;
    public static implicit operator RaycastHitDistance(RaycastInformation r) => new RaycastHitDistance { pp = r.pp, distance = r.nearDist };
}

public struct RaycastHitDistance { public PhysicsParent pp; public Fix distance; }

public class StickyRoundedRectangle : GameBehaviour
{
    public DPhysicsRoundedRect rr => GetComponent<DPhysicsRoundedRect>();

    public Vec2 GetClosestPoint(Vec2 p)
    {
        DPhysicsRoundedRect r = rr;
        Vec2 d = p - r.position;
        Vec2 q = new Vec2(Fix.Clamp(d.x, -r.halfSize.x, r.halfSize.x), Fix.Clamp(d.y, -r.halfSize.y, r.halfSize.y));
        if (q == d)
        {
            // Inside: the nearest side.
            Fix toX = r.halfSize.x - Fix.Abs(d.x), toY = r.halfSize.y - Fix.Abs(d.y);
            if (toX + (Fix)0.001 < toY) q.x = d.x >= Fix.Zero ? r.halfSize.x : -r.halfSize.x;
            else q.y = d.y >= Fix.Zero ? r.halfSize.y : -r.halfSize.y;
        }
        return r.position + q;
    }

    // The outward normal at a point on (or near) the surface; a tie at a corner counts as top or bottom.
    public Vec2 currentNormal(Vec2 point)
    {
        DPhysicsRoundedRect r = rr;
        Vec2 d = point - r.position;
        Vec2 q = new Vec2(Fix.Clamp(d.x, -r.halfSize.x, r.halfSize.x), Fix.Clamp(d.y, -r.halfSize.y, r.halfSize.y));
        if (q != d) return Vec2.NormalizedSafe(d - q);
        Fix toX = r.halfSize.x - Fix.Abs(d.x), toY = r.halfSize.y - Fix.Abs(d.y);
        if (toX + (Fix)0.001 < toY) return new Vec2(d.x >= Fix.Zero ? Fix.One : -Fix.One, Fix.Zero);
        return new Vec2(Fix.Zero, d.y >= Fix.Zero ? Fix.One : -Fix.One);
    }

    // Along the surface under the body, clockwise round the platform (rightwards on its top).
    public Vec2 forwardsDirection(BoplBody body) => -Vec2.MulByI(currentNormal(GetClosestPoint(body.position)));

    // Distance along the ray to the box, or -1 for a miss. A start inside hits at once.
    public Fix Raycast(Vec2 from, Vec2 dir, Fix max)
    {
        DPhysicsRoundedRect r = rr;
        if (r.Inside(from)) return Fix.Zero;
        Fix lo = Fix.Zero, hi = max;
        Fix[] o = { from.x - r.position.x, from.y - r.position.y }, v = { dir.x, dir.y }, h = { r.halfSize.x, r.halfSize.y };
        for (int i = 0; i < 2; i++)
        {
            if (v[i] == Fix.Zero) { if (Fix.Abs(o[i]) > h[i]) return -Fix.One; continue; }
            Fix t1 = (-h[i] - o[i]) / v[i], t2 = (h[i] - o[i]) / v[i];
            lo = Fix.Max(lo, Fix.Min(t1, t2));
            hi = Fix.Min(hi, Fix.Max(t1, t2));
        }
        return lo <= hi ? lo : -Fix.One;
    }
}

public class DetPhysics : GameBehaviour
{
    private static DetPhysics instance;
    public static DetPhysics Get() => instance != null && !instance.IsDestroyed ? instance : null;
    private void Awake() { instance = this; }

    public PhysicsList<DPhysicsRoundedRect> roundedRects => new PhysicsList<DPhysicsRoundedRect>(FindObjectsOfType<DPhysicsRoundedRect>());
    public PhysicsList<DPhysicsCircle> circles => new PhysicsList<DPhysicsCircle>(FindObjectsOfType<DPhysicsCircle>().Where(c => !(c is DPhysicsBox)).ToArray());
    public PhysicsList<DPhysicsBox> boxes => new PhysicsList<DPhysicsBox>(FindObjectsOfType<DPhysicsBox>());

    public RaycastInformation RaycastToClosestRoundedRect(Vec2 from, Vec2 dir, Fix max) => RaycastToClosest(from, dir, max, ~0);

    public RaycastInformation RaycastToClosest(Vec2 from, Vec2 dir, Fix max, int layerMask)
    {
        RaycastInformation best = new RaycastInformation { nearDist = max };
        foreach (StickyRoundedRectangle p in FindObjectsOfType<StickyRoundedRectangle>())
        {
            if ((layerMask & (1 << p.gameObject.layer)) == 0) continue;
            Fix t = p.Raycast(from, dir, max);
            if (t < Fix.Zero || (best.pp.fixTrans != null && t >= best.nearDist)) continue;
            best = new RaycastInformation { pp = p.rr.GetPhysicsParent(), nearDist = t, nearPos = from + dir * t };
        }
        return best;
    }
}
