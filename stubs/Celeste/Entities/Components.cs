// Stand-in for Celeste's gameplay components: Follower, Leader, Holdable, PlayerCollider, TalkComponent, TransitionListener, SoundSource, VertexLight, BloomPoint, Switch.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    // Trails its leader's past points; each follower keeps 5 points further back than the one before.
    [Tracked]
    public class Follower : Component {
        public EntityID ParentEntityID;
        public Leader Leader;
        public Action OnGainLeader;
        public Action OnLoseLeader;
        public bool MoveTowardsLeader = true;
        public float FollowDelay = 0.5f;
        public float DelayTimer;

        public Follower(Action onGainLeader = null, Action onLoseLeader = null) : base(true, false) {
            OnGainLeader = onGainLeader;
            OnLoseLeader = onLoseLeader;
        }

        public Follower(EntityID entityID, Action onGainLeader = null, Action onLoseLeader = null) : this(onGainLeader, onLoseLeader) {
            ParentEntityID = entityID;
        }

        public bool HasLeader => Leader != null;

        public override void Update() {
            base.Update();
            if (DelayTimer > 0f)
                DelayTimer -= Engine.DeltaTime;
        }

        public override void Removed(Entity entity) {
            if (Leader != null)
                Leader.LoseFollower(this);
            base.Removed(entity);
        }
    }

    public class Leader : Component {
        public const int MaxPastPoints = 350;
        public List<Follower> Followers = new List<Follower>();
        public List<Vector2> PastPoints = new List<Vector2>();
        public Vector2 Position;

        public Leader() : base(true, false) { }

        public Leader(Vector2 position) : this() {
            Position = position;
        }

        public void GainFollower(Follower follower) {
            if (follower.Leader != null)
                follower.Leader.LoseFollower(follower);
            Followers.Add(follower);
            follower.Leader = this;
            follower.DelayTimer = follower.FollowDelay;
            follower.OnGainLeader?.Invoke();
        }

        public void LoseFollower(Follower follower) {
            if (Followers.Remove(follower)) {
                follower.Leader = null;
                follower.OnLoseLeader?.Invoke();
            }
        }

        // After a room change: followers stay in the scene and start trailing again.
        public void TransferFollowers() {
            foreach (Follower f in Followers) {
                if (f.Entity != null && f.Entity.Scene == null && Scene != null)
                    Scene.Add(f.Entity);
                f.DelayTimer = 0f;
            }
        }

        public override void Update() {
            Vector2 at = Entity.Position + Position;
            if (PastPoints.Count == 0 || (at - PastPoints[0]).Length() >= 3f) {
                PastPoints.Insert(0, at);
                if (PastPoints.Count > MaxPastPoints)
                    PastPoints.RemoveAt(PastPoints.Count - 1);
            }
            int index = 5;
            foreach (Follower f in Followers) {
                if (index >= PastPoints.Count)
                    break;
                if (f.Entity != null && f.MoveTowardsLeader && f.DelayTimer <= 0f) {
                    Vector2 target = PastPoints[index];
                    f.Entity.Position += (target - f.Entity.Position) * (1f - (float)Math.Pow(0.01f, Engine.DeltaTime));
                }
                index += 5;
            }
        }
    }

    [Tracked]
    public class Holdable : Component {
        public Collider PickupCollider;
        public Action OnPickup;
        public Action<Vector2> OnCarry;
        public Action<Vector2> OnRelease;
        public Player Holder;

        public Holdable() : base(true, false) { }

        public bool Check(Player player) {
            Collider was = Entity.Collider;
            if (PickupCollider != null)
                Entity.Collider = PickupCollider;
            bool hit = player.CollideCheck(Entity);
            Entity.Collider = was;
            return hit;
        }

        public bool Pickup(Player player) {
            if (Scene == null || Holder != null)
                return false;
            Holder = player;
            OnPickup?.Invoke();
            return true;
        }

        public void Carry(Vector2 position) {
            if (OnCarry != null)
                OnCarry(position);
            else
                Entity.Position = position;
        }

        public void Release(Vector2 force) {
            Holder = null;
            OnRelease?.Invoke(force);
        }
    }

    // Calls OnCollide each frame the player overlaps the entity (or the given collider).
    [Tracked]
    public class PlayerCollider : Component {
        public Action<Player> OnCollide;
        public Collider Collider;

        /// <summary>
        /// In this stub the component is active and looks for the player in its own Update, and
        /// Check only reports the overlap; in Celeste the Player goes over every PlayerCollider
        /// itself, and Check calls OnCollide when they touch.
        /// </summary>
        public PlayerCollider(Action<Player> onCollide, Collider collider = null) : base(true, false) {
            OnCollide = onCollide;
            Collider = collider;
        }

        public override void Update() {
            base.Update();
            if (!Entity.Collidable || Scene == null)
                return;
            Player player = Scene.Tracker.GetEntity<Player>();
            if (player != null && !player.Dead && Check(player))
                OnCollide?.Invoke(player);
        }

        public bool Check(Player player) {
            Collider was = Entity.Collider;
            if (Collider != null)
                Entity.Collider = Collider;
            bool hit = player.Collidable && player.CollideCheck(Entity);
            Entity.Collider = was;
            return hit;
        }
    }

    // A talk zone: the player inside it, on the ground and in control, pressing Talk calls OnTalk.
    [Tracked]
    public class TalkComponent : Component {
        public static TalkComponent PlayerOver;
        public bool Enabled = true;
        public Rectangle Bounds;
        public Action<Player> OnTalk;
        public bool PlayerMustBeFacing = true;

        /// <summary>
        /// The drawAt argument is dropped in this stub; Celeste's TalkComponent keeps it as DrawAt
        /// and shows its talk indicator there.
        /// </summary>
        public TalkComponent(Rectangle bounds, Vector2 drawAt, Action<Player> onTalk) : base(true, true) {
            Bounds = bounds;
            OnTalk = onTalk;
        }

        public Rectangle AbsoluteBounds => new Rectangle((int)Entity.X + Bounds.X, (int)Entity.Y + Bounds.Y, Bounds.Width, Bounds.Height);

        public override void Update() {
            base.Update();
            if (Scene == null)
                return;
            Player player = Scene.Tracker.GetEntity<Player>();
            bool over = Enabled && player != null && !player.Dead && player.CollideRect(AbsoluteBounds)
                && player.OnGround() && player.StateMachine.State == Player.StNormal
                && (!PlayerMustBeFacing || Math.Abs(player.X - Entity.X) <= 16f || player.Facing == (Facings)Math.Sign(Entity.X - player.X));
            if (over)
                PlayerOver = this;
            else if (PlayerOver == this)
                PlayerOver = null;
            if (over && Input.Talk.Pressed) {
                Input.Talk.ConsumeBuffer();
                OnTalk?.Invoke(player);
            }
        }

        public override void Removed(Entity entity) {
            if (PlayerOver == this)
                PlayerOver = null;
            base.Removed(entity);
        }
    }

    // Callbacks for a room transition; the stand-in Level has no room transitions, so nothing calls them yet.
    [Tracked]
    public class TransitionListener : Component {
        public Action OnOutBegin;

        public TransitionListener() : base(false, false) { }
    }

    // A looping sound on an entity: Play/Stop go through Audio, so they show in the trace.
    public class SoundSource : Component {
        public Vector2 Position;
        private FMOD.Studio.EventInstance instance;

        /// <summary>
        /// This stub has no Update, so a sound stays at the point Play gave it; Celeste's
        /// SoundSource moves its sound along with the entity each frame.
        /// </summary>
        public SoundSource() : base(true, false) { }

        public SoundSource(Vector2 offset, string path) : this() {
            Position = offset;
            Play(path);
        }

        public bool Playing => instance != null && instance.IsPlaying;

        private Vector2 At => (Entity?.Position ?? Vector2.Zero) + Position;

        public SoundSource Play(string path, string param = null, float value = 0f) {
            Stop();
            instance = Audio.Loop(path, At);
            if (param != null && instance != null)
                Audio.SetParameter(instance, param, value);
            return this;
        }

        public SoundSource Stop(bool allowFadeout = true) {
            if (instance != null) {
                Audio.Stop(instance, allowFadeout);
                instance = null;
            }
            return this;
        }

        public override void Removed(Entity entity) {
            Stop();
            base.Removed(entity);
        }

        public override void EntityRemoved(Scene scene) {
            Stop();
            base.EntityRemoved(scene);
        }
    }

    [Tracked]
    public class VertexLight : Component {
        public Vector2 Position;

        public VertexLight(Color color, float alpha, int startFade, int endFade) : this(Vector2.Zero, color, alpha, startFade, endFade) { }

        /// <summary>
        /// Color, alpha and both fade values are ignored in this stub; Celeste's VertexLight keeps
        /// them and lights the scene with them.
        /// </summary>
        public VertexLight(Vector2 position, Color color, float alpha, int startFade, int endFade) : base(true, true) {
            Position = position;
        }
    }

    [Tracked]
    public class BloomPoint : Component {
        public float Alpha;

        public BloomPoint(float alpha, float radius) : this(Vector2.Zero, alpha, radius) { }

        /// <summary>
        /// Position and radius are dropped in this stub; Celeste's BloomPoint keeps both for its
        /// glow.
        /// </summary>
        public BloomPoint(Vector2 position, float alpha, float radius) : base(false, true) {
            Alpha = alpha;
        }
    }

    // A switch of a switch puzzle: Check(scene) is true once every Switch in the scene is on.
    [Tracked]
    public class Switch : Component {
        public bool GroundReset;
        public Action OnActivate;
        public Action OnDeactivate;
        public Action OnFinish;

        public Switch(bool groundReset) : base(true, false) {
            GroundReset = groundReset;
        }

        public bool Activated { get; private set; }
        public bool Finished { get; private set; }

        public override void Update() {
            base.Update();
            if (GroundReset && Activated && !Finished) {
                Player player = Scene?.Tracker.GetEntity<Player>();
                if (player != null && player.OnGround())
                    Deactivate();
            }
        }

        public bool Activate() {
            if (Finished || Activated)
                return false;
            Activated = true;
            OnActivate?.Invoke();
            return FinishedCheck(Scene);
        }

        public void Deactivate() {
            if (Finished || !Activated)
                return;
            Activated = false;
            OnDeactivate?.Invoke();
        }

        public void Finish() {
            Finished = true;
            OnFinish?.Invoke();
        }

        public static bool Check(Scene scene) {
            List<Component> all = scene.Tracker.GetComponents<Switch>();
            if (all.Count == 0)
                return false;
            foreach (Component c in all)
                if (!((Switch)c).Activated)
                    return false;
            return true;
        }

        private static bool FinishedCheck(Scene scene) {
            if (scene == null || !Check(scene))
                return false;
            foreach (Component c in new List<Component>(scene.Tracker.GetComponents<Switch>()))
                ((Switch)c).Finish();
            return true;
        }
    }
}
