using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace PirateShopAccess;

/// <summary>
/// The token: it spins and bobs while it rests on the floor, glows, and is carried
/// between both hands. Using it asks the host to open the Pirate Shop for today.
/// </summary>
public class PirateTokenItem : GrabbableObject
{
    /// <summary>
    /// This is per instance, so only the first grab by the local player ever reports the find.
    /// </summary>
    private bool _announced;
    private Transform _model;
    private Vector3 _meshCentre;              // mesh centre, in model local space
    private Light _light;
    private BoxCollider _collider;
    private Renderer _renderer;
    private MaterialPropertyBlock _mpb;
    private float _phase;                     // per-item variance on every timed effect

    // The rig last used, so its hand bones are only searched for once.
    private SkinnedMeshRenderer _handRig;
    private Transform _handL, _handR;

    public override void Start()
    {
        base.Start();

        _model    = transform.Find("Model");
        _renderer = mainObjectRenderer;

        // The mesh is built away from its own origin, so the model is pivoted on it
        // and moved rather than assumed centred.
        if (_model != null && _renderer != null)
            _meshCentre = _model.InverseTransformPoint(_renderer.bounds.center);

        _light    = GetComponentInChildren<Light>(true);
        _collider = GetComponent<BoxCollider>();
        _mpb      = new MaterialPropertyBlock();
        // This is an offset of 0 to 10 seconds, so tokens lying side by side don't bob or glint in
        // step.
        _phase    = Random.value * 10f;
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        if (_model == null) return;

        float t = Time.time + _phase;

        // This runs before the pocketed return, so a pocketed token's light is switched off rather
        // than left as it was.
        if (_light != null) _light.enabled = !isPocketed;

        if (isPocketed)
            return;

        Vector3 ctr;
        Quaternion rot;
        bool heldByPlayer = isHeld && parentObject != null && playerHeldBy != null;
        // HandPose reads playerHeldBy without a null check, so it must only run once heldByPlayer
        // is true.
        if (!heldByPlayer || !HandPose(out ctr, out rot))
        {
            if (heldByPlayer)
            {
                // No hand bones: stay where vanilla holds it, facing the player's way.
                ctr = transform.position;
                rot = Quaternion.LookRotation(playerHeldBy.transform.forward, Vector3.up);
            }
            else
            {
                // On the floor it hovers a little above its resting point, bobs and spins.
                float halfSize = Plugin.TokenSize.Value * 0.5f;
                bool  onGround = hasHitGround && reachedFloorTarget && !isHeld;
                // With TokenSize 0.2, the lift is 0.1 + 0.1 − verticalOffset above the resting
                // point.
                float lift     = onGround
                    ? halfSize + TokenRegistry.HoverGap - itemProperties.verticalOffset
                    : 0f;

                Vector3 rest = transform.position + Vector3.up * lift;

                float wave = onGround
                    ? (0.5f + 0.5f * Mathf.Sin(t * 2f)) * TokenRegistry.BobHeight
                    : 0f;
                ctr = rest + Vector3.up * wave;
                // At 90° a second it turns once every 4 seconds. The modulo keeps the angle small
                // as Time.time grows.
                rot = Quaternion.Euler(0f, t * TokenRegistry.SpinSpeed % 360f, 0f);

                // The collider follows the resting point, not the bob, so it only
                // moves when the token does.
                if (_collider != null && onGround)
                {
                    // With TokenSize 0.2, the box is 0.28 on each side, and its centre sits 0.04
                    // above the rest point.
                    Vector3 abovePoint = transform.InverseTransformPoint(rest + Vector3.up * 0.04f);
                    // The threshold is 1e-6 on the squared distance, which is 1 mm. Below that the
                    // collider isn't rewritten.
                    if ((_collider.center - abovePoint).sqrMagnitude > 1e-6f)
                    {
                        _collider.center = abovePoint;
                        _collider.size   = Vector3.one * (2f * halfSize + 0.08f);
                    }
                }
            }
        }

        _model.rotation = rot;
        // ctr is where the mesh centre should end up, so the rotated and scaled offset to the
        // pivot is taken off.
        _model.position = ctr - _model.TransformVector(_meshCentre);

        // A steady glow on the amber gem, and a short bright glint on the gold
        // every 3.5 seconds.
        if (_renderer != null)
        {
            float glint = Mathf.Repeat(t, 3.5f);
            // The flare is a half sine over the first 0.6 s of each 3.5 s cycle, peaking at 1 at
            // 0.3 s. It is 0 for the remaining 2.9 s.
            float flare = glint < 0.6f ? Mathf.Sin(glint / 0.6f * Mathf.PI) : 0f;

            // The emission is set per material slot.
            Material[] ms = _renderer.sharedMaterials;
            for (int i = 0; i < ms.Length; i++)
            {
                if (ms[i] == null) continue;
                // Slots are matched by name prefix. Other slots skip SetPropertyBlock and keep
                // their own emission.
                if (ms[i].name.StartsWith("M_Token_Gold"))
                    _mpb.SetColor("_EmissiveColor", new Color(1f, 0.7f, 0.25f) * (flare * TokenRegistry.GlintStrength));
                else if (ms[i].name.StartsWith("M_Token_Amber"))
                    _mpb.SetColor("_EmissiveColor", TokenRegistry.GlowColor * TokenRegistry.GemGlow);
                else
                    continue;

                _renderer.SetPropertyBlock(_mpb, i);
            }
        }
    }

    /// <summary>
    /// The pose between the holder's two hands, or false when the hand bones
    /// cannot be found.
    /// </summary>
    private bool HandPose(out Vector3 centre, out Quaternion rot)
    {
        centre = default;
        rot    = default;

        PlayerControllerB player = playerHeldBy;

        // The first-person arms mesh when it is showing, or the full body rig.
        var rig = parentObject == player.localItemHolder                        // first person
                && player.thisPlayerModelArms != null
                && player.thisPlayerModelArms.enabled ? player.thisPlayerModelArms
                                                      : player.thisPlayerModel;
        if (rig == null)
            return false;

        // A rig change, such as switching between the arms and the body, forces a fresh bone
        // search.
        if (rig != _handRig)
        {
            _handRig = rig;
            _handL = _handR = null;

            foreach (var bone in rig.bones)
            {
                if (bone == null) continue;
                if (bone.name == "hand.L") _handL = bone;
                if (bone.name == "hand.R") _handR = bone;
            }
        }

        if (_handL == null || _handR == null)
            return false;

        // Forward is the player's, kept level; up leans halfway toward where the
        // camera looks.
        Vector3 fwd = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        Vector3 up = Vector3.up;

        if (player.gameplayCamera != null)
        {
            // This is the camera's pitch about the player's right axis. A 40° look downward tilts
            // up by 20°.
            float angle = Vector3.SignedAngle(fwd, player.gameplayCamera.transform.forward,
                                              Vector3.Cross(Vector3.up, fwd));
            up = Quaternion.AngleAxis(angle * 0.5f, Vector3.Cross(Vector3.up, fwd))
                 * Vector3.up;
        }

        Vector3 right = Vector3.Cross(up, fwd);

        // Forward is rebuilt from right and up, so the three axes stay at right angles after the
        // tilt.
        rot = Quaternion.LookRotation(Vector3.Cross(right, up).normalized, up);

        centre = (_handL.position + _handR.position) * 0.5f
               + fwd * TokenRegistry.HoldAhead
               + up  * TokenRegistry.HoldRaise;
        return true;
    }

    public override void GrabItem()
    {
        base.GrabItem();

        if (_announced || playerHeldBy == null)
            return;

        // GrabItem runs on every client, so the announcement has to come from the
        // client whose own character did the grabbing
        if (playerHeldBy != GameNetworkManager.Instance.localPlayerController)
            return;

        _announced = true;
        Net.ReportFound(this, playerHeldBy.playerUsername);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);

        // Only the press acts; the release is ignored.
        if (!buttonDown || playerHeldBy == null)
            return;

        if (playerHeldBy != GameNetworkManager.Instance.localPlayerController)
            return;

        if (State.Active)
        {
            HUDManager.Instance?.DisplayTip("Pirate Shop",
                "Your Pirate Shop is already active. Save this token for later.",
                false, false, "LC_Tip1");
            return;
        }

        if (!State.CanActivate)
        {
            HUDManager.Instance?.DisplayTip("Pirate Shop",
                "The ship is leaving. Keep this token for the next day.",
                false, false, "LC_Tip1");
            return;
        }

        // The token is used up here on the asking client, without waiting for any reply from the
        // host.
        Net.RequestActivate();

        playerHeldBy.DespawnHeldObject();
        HUDManager.Instance?.ClearControlTips();
    }
}
