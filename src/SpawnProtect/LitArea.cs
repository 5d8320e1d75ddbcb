/*
 * Ties a fire's spawn protection to whether it is burning and draws its protected radius while the
 * player builds. Init checks the fire, reads its light range and adds the component; Awake runs
 * inside AddComponent, so the marker, pulse and audio exist before SetupLightRange sizes them and
 * the protection collider. On each SlowUpdate tick, UpdateState switches the player-base object
 * with the fire's lit state and shows the rings only when a lit fire is near a fire source being
 * placed. SetupFX must have set the effect templates before any Init call, since Awake
 * instantiates them.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using Zen.Lib;

namespace NorvaFen.SpawnProtect
{
    [HarmonyPatch]
    internal class LitArea : MonoBehaviour
    {
        const string LitAreaName = "LitAreaMarker";
        /// <summary>
        /// Effect templates taken from the workbench's area marker and the guard stone's pulse,
        /// shared by every instance.
        /// </summary>
        static GameObject _prefabAreaMarker;
        static GameObject _prefabPulse;
        Fireplace _fireplace;
        GameObject _litArea;
        GameObject _litPulse;
        Light[] _allLights;
        AudioSource _audio;

        /// <summary>
        /// Runs on hot restore, finding the pulse by its child path under the guard stone's
        /// WayEffect object.
        /// </summary>
        internal static void SetupFX()
        {
            _prefabAreaMarker = "piece_workbench".GetPrefab().transform.Find("AreaMarker").gameObject;
            _prefabPulse = "guard_stone".GetPrefab().transform.Find("WayEffect/pulse (2)").gameObject;
        }

        public static void Init(Fireplace fireplace)
        {
            if (!fireplace.IsValid()) return;

            // A valid fire whose range cannot be found has its player-base object turned off, so
            // it gives no spawn protection rather than its prefab radius.
            if (!fireplace.TryGetLightRange(out float lightRange))
            {
                if (fireplace.m_playerBaseObject)
                {
                    if (Plugin.IsEnabled)
                    {
                        Plugin.Warning($"No light range found, disabling PlayerBaseObject on Fireplace {fireplace.name}");
                    }
                    fireplace.m_playerBaseObject.SetActive(false);
                }
                return;
            }

            // AddComponent runs Awake at once, so the effect objects exist when SetupLightRange
            // runs on the next line.
            var litArea = fireplace.gameObject.AddComponent<LitArea>();
            litArea.SetupLightRange(lightRange);
        }

        void Awake()
        {
            Plugin.Info($"Add {nameof(LitArea)} to {transform.root.name}");

            // Inactive lights are included, so an unlit fire's lights are still counted by IsLit.
            _allLights = GetComponentsInChildren<Light>(true);
            //instead of assigning lights in config lets just sort them by light range
            Array.Sort(_allLights, (a, b) => Mathf.RoundToInt(b.range) - Mathf.RoundToInt(a.range));

            _fireplace = GetComponent<Fireplace>();
            // A placement ghost starts with protection off, and nothing later in this class turns
            // it on for a ghost.
            _fireplace.m_playerBaseObject.SetActive(!_fireplace.IsPlacementGhost());

            _litArea = Instantiate(_prefabAreaMarker, transform, false);
            _litArea.name = LitAreaName;
            // The marker stays hidden until UpdateState shows it; its particle child is switched
            // off so only the projected ring is drawn.
            _litArea.SetActive(false);
            _litArea.GetComponentInChildren<ParticleSystem>().gameObject.SetActive(false);
            _litArea.transform.localPosition = Vector3.zero;

            _litPulse = Instantiate(_prefabPulse, transform, false);
            _litPulse.name = "LitAreaMarker_Pulse";
            _litPulse.SetActive(false);
            _litPulse.transform.localPosition = Vector3.zero;

            // The sound is cloned from the guard stone's sfx object beside the pulse and parented
            // to the new pulse, so it plays only while the pulse is active.
            var sfxOrig = _prefabPulse.transform.parent.Find("sfx").gameObject;
            var sfx = Instantiate(sfxOrig, _litPulse.transform, false);
            sfx.name = "LitAreaMarker_SFX";
            sfx.SetActive(true);
            sfx.transform.localPosition = Vector3.zero;
            _audio = sfx.GetComponent<AudioSource>();
            _audio.minDistance = 0f;
            _audio.maxDistance = 30f;
            _audio.pitch = 1.7f;
            _audio.volume = Configs.PerimeterAudioVolume.Value / 10f;

            SlowUpdate.Handler += UpdateState;
        }

        void SetupLightRange(float lightRange)
        {
            // E.g. a light range of 15 with the percent at 1.5 becomes 22.5 for the ring, the
            // pulse and the collider alike.
            lightRange *= Configs.LightRangePercent.Value;
            Plugin.Info($"Light Radius: {lightRange:F2} - {_fireplace.gameObject.GetPrefabName()} {_fireplace.transform.position.XZY()}");

            //setup floor perimeter rings
            _litArea.GetComponent<CircleProjector>().m_radius = lightRange;
            var parentScale = _litArea.transform.lossyScale;
            // Pulse scale is divided by the parent scale on each axis so its world size comes out
            // as lightRange under scaled parents.
            _litPulse.transform.localScale = new Vector3(lightRange / parentScale.x, lightRange / parentScale.y, lightRange / parentScale.z);

            // Ghosts keep their prefab collider size, since their player-base object stays off.
            if (_fireplace.IsPlacementGhost())
            {
                return;
            }

            // This is the collider of the player-base EffectArea, so resizing it is what moves the
            // edge of the protected area.
            if (_fireplace.m_playerBaseObject.GetComponent<EffectArea>().m_collider is SphereCollider sphere)
            {
                sphere.radius = lightRange;
            }
            else if (_fireplace.m_playerBaseObject.GetComponent<EffectArea>().m_collider is CapsuleCollider capsule)
            {
                capsule.radius = lightRange;
            }
            else
            {
                Plugin.Error($"{_fireplace.name} PlayerBase object has no sphere or capsule collider");
            }
        }

        void OnDestroy()
        {
            SlowUpdate.Handler -= UpdateState;
        }

        void UpdateState()
        {
            // With the setting off, the player-base object is left in whatever state the game set.
            if (!Configs.FireMustBeLit.Value)
            {
                return;
            }

            Plugin.Debug($"{nameof(UpdateState)} for: {transform.root.name}");

            if (!_fireplace)
            {
                throw new MissingComponentException($"{nameof(_fireplace)} is not set");
            }

            _audio.volume = Configs.PerimeterAudioVolume.Value / 10f;

            // A ghost shows only the ring, without the pulse or its sound, and skips the lit
            // check.
            if (_fireplace.IsPlacementGhost())
            {
                //always show when building
                _litArea.SetActive(true);
                _litPulse.SetActive(false);
                return;
            }

            //is fire enabled (is burning)
            var isLit = IsLit();

            //sync m_playerBaseObject active state with fire burning state
            var playerBase = _fireplace.m_playerBaseObject;
            if (!playerBase)
            {
                throw new MissingComponentException($"{nameof(playerBase)} is not set");
            }

            // Written only on a change so SetActive is not repeated every tick; this toggle is
            // what makes protection follow the flame.
            if (playerBase.activeSelf != isLit)
            {
                playerBase.SetActive(isLit);
            }

            //this is all for visualizing the light radius circle when building
            var visibleFX = false;
            Player player = Player.m_localPlayer;
            // Rings need this fire lit, a local player holding a placement ghost, a ghost that
            // carries a LitArea, and a render distance above 0 with the player within it on the XZ
            // plane.
            if (isLit && player && player.m_placementGhost) //player is placing something
            {
                var renderDistance = Configs.PerimeterRangeVisible.Value; //player visible distance within protected area
                var inRange = renderDistance > 0 && player.DistanceToXZ(this) <= renderDistance;
                if (player.m_placementGhost.TryGetComponent(out LitArea placementLitArea))
                {
                    //is placing something in range that is also lit
                    visibleFX = inRange && placementLitArea._fireplace.m_playerBaseObject;
                }
                //else placing something else in range, protected mark is inactive
            }

            SetVisibleFX(visibleFX);
        }

        bool IsLit()
        {
            // A fire with no lights counts as unlit, so its protection is switched off.
            if (_allLights.Length == 0)
            {
                return false;
            }

            // Lights are sorted largest first, e.g. ranges 10 and 4 become [10, 4]; with 10 on and
            // 4 off the result is true, with 10 off it is false.
            if (_allLights.All(light => light.isActiveAndEnabled))
            {
                return true;
            }

            // When all ranges match, e.g. two lights of 8, one burning light is enough to count as
            // lit.
            if (_allLights.All(light => Mathf.Approximately(light.range, _allLights[0].range)))
            {
                return _allLights.Any(light => light.isActiveAndEnabled);
            }

            //use the largest light radius when some are active and some are not active
            // because fire pit will hide inner light when not lit
            return _allLights[0].isActiveAndEnabled;
        }

        void SetVisibleFX(bool isVisible)
        {
            if (isVisible)
            {
                // Visible when the inverted flag equals the key state: not inverted shows rings
                // unless the key is held, inverted shows them only while it is held.
                bool invertVisible = Configs.PerimeterRangeHideKeyInvert.Value;
                bool hideKeyHeld = ZInput.GetKey(Configs.PerimeterRangeHideKey.Value);
                isVisible = invertVisible == hideKeyHeld;
            }

            // Only the marker's state is compared, because this method always sets the pulse
            // together with it.
            if (_litArea.activeSelf == isVisible)
            {
                return;
            }

            _litArea.SetActive(isVisible);
            _litPulse.SetActive(isVisible);
        }

        //patch circle projector after it calls Start to set the scale and color of the placement ghost circle thingy
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CircleProjector), "Start")]
        static void CircleProjector_Start(CircleProjector __instance)
        {
            // Only the ring markers made by this class carry that name, so other projectors keep
            // their look.
            if (__instance.name != LitAreaName) return;

            foreach(var segmentObj in __instance.m_segments)
            {
                // Segment length grows with the radius, e.g. radius 20 gives 1.0 and 12 gives 0.6;
                // the marker is created inactive, so Start runs only after SetupLightRange has set
                // m_radius.
                segmentObj.transform.localScale = new Vector3(0.05f, 0.25f, __instance.m_radius / 20f);
                segmentObj.GetComponent<MeshRenderer>().material.color = UIColor.Orange;
            }
        }
    }
}
