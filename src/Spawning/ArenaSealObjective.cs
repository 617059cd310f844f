/*
 * A square zone in the seal's local XY plane holds a progress value from 0 to 1, marks itself
 * complete when progress reaches 1, and mirrors that value onto a RunePillarProgressView. Awake
 * finds or spawns the pillar before pushing the first progress, and optionally builds two
 * LineRenderers: a fixed outline and a trace that runs around the perimeter as progress grows.
 * Outside code works through Contains to test a position, AddProgress to change the value, and
 * SetChargingVisual to recolour the lines and start or stop a looping particle prefab. The
 * completion prefab plays once on each change from incomplete to complete. RunePillarProgressView
 * draws the fill as a second sprite over the glow sprite and sends shader values through a
 * MaterialPropertyBlock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Spawning
{
    /// <summary>
    /// The zone is measured in the seal's own local space, so rotating or scaling the transform
    /// also rotates and scales the area Contains accepts and the lines drawn.
    /// </summary>
    public class ArenaSealObjective : MonoBehaviour
    {
        [SerializeField] private string sealId = "Sello";
        [SerializeField] private RunePillarProgressView runePillarProgressView;
        /// <summary>
        /// Full width and height of the zone in local units, not half-extents; OnValidate keeps
        /// each at 0.1 or more.
        /// </summary>
        [SerializeField] private Vector2 zoneSize = new Vector2(2.2f, 2.2f);
        [SerializeField] private bool spawnRuntimePillarIfMissing = true;
        /// <summary>
        /// Used only when no pillar anchor is found; the spawned pillar then sits at the seal
        /// position plus this offset.
        /// </summary>
        [SerializeField] private Vector3 runtimePillarOffset = new Vector3(0f, 1.35f, 0f);

        [Header("Optional Runtime Fallback")]
        [SerializeField] private GameObject runePillarPrefab;
        [SerializeField] private Transform runePillarAnchor;

        [Header("Runtime Visuals")]
        [SerializeField] private bool createRuntimeZoneVisual = true;
        [SerializeField] private Color idleColor = new Color(0.35f, 0.9f, 1f, 0.65f);
        [SerializeField] private Color chargingColor = new Color(1f, 0.85f, 0.25f, 0.85f);
        [SerializeField] private Color completeColor = new Color(0.4f, 1f, 0.45f, 0.9f);

        [Header("Seal VFX")]
        [SerializeField] private Transform vfxAnchor;
        [SerializeField] private GameObject chargingLoopVfxPrefab;
        [SerializeField] private GameObject completionVfxPrefab;
        [SerializeField] private bool parentChargingVfxToSeal = true;
        [SerializeField] private bool forceLoopingParticles = true;
        /// <summary>
        /// Smallest delay before the completion effect is destroyed; GetParticleLifetime can only
        /// lengthen it.
        /// </summary>
        [SerializeField] private float completionVfxLifetime = 2.5f;

        private LineRenderer outline;
        private LineRenderer progressOutline;
        /// <summary>
        /// Each line gets its own new material, and every one is kept here so OnDestroy can destroy
        /// them.
        /// </summary>
        private readonly List<Material> lineMaterials = new List<Material>();
        private float progress;
        /// <summary>
        /// Only SetProgress writes this, and it is always recomputed from progress.
        /// </summary>
        private bool complete;
        /// <summary>
        /// Null whenever no charging loop is playing; at most one instance exists at a time.
        /// </summary>
        private GameObject activeChargingLoopVfx;

        /// <summary>
        /// A blank or whitespace-only id falls back to the GameObject name, and spawned objects are
        /// named from this value.
        /// </summary>
        public string SealId => string.IsNullOrWhiteSpace(sealId) ? name : sealId;
        public Vector2 ZoneSize => zoneSize;
        public float Progress => progress;
        public bool Complete => complete;

        private void Awake()
        {
            // The pillar must be resolved first so the ApplyProgressToPillar call below reaches it
            // with the starting progress of 0.
            EnsurePillarReference();

            if (createRuntimeZoneVisual)
                CreateRuntimeZoneVisuals();

            ApplyProgressToPillar();
        }

        private void OnValidate()
        {
            zoneSize.x = Mathf.Max(0.1f, zoneSize.x);
            zoneSize.y = Mathf.Max(0.1f, zoneSize.y);
            completionVfxLifetime = Mathf.Max(0.1f, completionVfxLifetime);
        }

        private void OnDisable()
        {
            // Destroying at once here, rather than after the short fade, keeps a disabled seal
            // from leaving an orphaned loop effect behind.
            StopChargingLoopVfx(true);
        }

        private void OnDestroy()
        {
            StopChargingLoopVfx(true);
            // The line materials were created at runtime for this seal, so they go with it.
            foreach (Material material in lineMaterials)
                Destroy(material);
        }

        public bool Contains(Vector3 worldPosition)
        {
            // InverseTransformPoint takes rotation and scale into account, and local z is ignored.
            // With a 2.2 by 2.2 zone the half size is 1.1, so local x = 1.1 counts as inside (the
            // test uses <=) and 1.11 does not.
            Vector3 localPosition = transform.InverseTransformPoint(worldPosition);
            Vector2 half = zoneSize * 0.5f;

            return Mathf.Abs(localPosition.x) <= half.x && Mathf.Abs(localPosition.y) <= half.y;
        }

        public void AddProgress(float delta)
        {
            // A negative delta lowers progress, and the clamp in SetProgress keeps the result
            // between 0 and 1. Dropping below 1 clears complete, so reaching 1 again plays the
            // completion effect a second time.
            SetProgress(progress + delta);
        }

        public void SetChargingVisual(bool isCharging)
        {
            // Complete wins over charging, and charging wins over idle.
            Color target = complete ? completeColor : isCharging ? chargingColor : idleColor;

            if (outline != null)
            {
                outline.startColor = target;
                outline.endColor = target;
            }

            // The progress trace is rebuilt on every call, so it follows the current progress even
            // though SetProgress never touches the lines itself.
            UpdateProgressOutline(complete ? completeColor : chargingColor);
            // The loop effect runs only while charging and not yet complete. Once complete it
            // stays off whatever isCharging is.
            SetChargingLoopVfxActive(isCharging && !complete);
        }

        private void SetProgress(float value)
        {
            bool wasComplete = complete;
            progress = Mathf.Clamp01(value);
            // After Clamp01 progress can't exceed 1. Approximately also treats values a float
            // rounding error below 1 as complete.
            complete = Mathf.Approximately(progress, 1f);
            ApplyProgressToPillar();

            // This runs only on the change into complete, so repeated calls at 1 don't replay the
            // completion effect.
            if (!wasComplete && complete)
            {
                // Non-immediate stop: the loop stops emitting and is destroyed after 0.25 s, so
                // particles already out can fade while the completion effect starts.
                StopChargingLoopVfx(false);
                PlayCompletionVfx();
            }
        }

        private void EnsurePillarReference()
        {
            if (runePillarProgressView != null)
                return;

            // The search includes inactive children, so a disabled pillar in the hierarchy is
            // still used and no second one is spawned.
            runePillarProgressView = GetComponentInChildren<RunePillarProgressView>(true);

            // If no view is found and spawning is off or no prefab is set, the view stays null and
            // ApplyProgressToPillar does nothing.
            if (runePillarProgressView != null || !spawnRuntimePillarIfMissing || runePillarPrefab == null)
                return;

            if (runePillarAnchor == null)
                runePillarAnchor = transform.Find("Rune Pillar Anchor");

            Transform parent = runePillarAnchor != null ? runePillarAnchor : transform;
            // With an anchor the pillar takes the anchor's position, rotation and parent. Without
            // one it sits at the seal position plus the offset, with identity rotation, under the
            // seal.
            Vector3 position = runePillarAnchor != null ? runePillarAnchor.position : transform.position + runtimePillarOffset;
            Quaternion rotation = runePillarAnchor != null ? runePillarAnchor.rotation : Quaternion.identity;

            GameObject instance = Instantiate(runePillarPrefab, position, rotation, parent);
            instance.name = SealId + " Rune Pillar";

            // A prefab that has no view component gets one added, so runePillarProgressView is
            // never null after a spawn.
            if (!instance.TryGetComponent(out runePillarProgressView))
                runePillarProgressView = instance.AddComponent<RunePillarProgressView>();
        }

        private void ApplyProgressToPillar()
        {
            runePillarProgressView?.SetProgress(progress);
        }

        private void SetChargingLoopVfxActive(bool isActive)
        {
            if (isActive)
            {
                EnsureChargingLoopVfx();
                return;
            }

            StopChargingLoopVfx(false);
        }

        private void EnsureChargingLoopVfx()
        {
            // Nothing is spawned while an instance already exists or when no prefab is set.
            if (activeChargingLoopVfx != null || chargingLoopVfxPrefab == null)
                return;

            Transform anchor = GetVfxAnchor();
            activeChargingLoopVfx = Instantiate(
                chargingLoopVfxPrefab,
                anchor.position,
                anchor.rotation,
                parentChargingVfxToSeal ? anchor : null
            );
            activeChargingLoopVfx.name = SealId + " Charging VFX";
            ConfigureParticleLooping(activeChargingLoopVfx, forceLoopingParticles);
            PlayParticles(activeChargingLoopVfx);
        }

        private void StopChargingLoopVfx(bool immediate)
        {
            if (activeChargingLoopVfx == null)
                return;

            // StopEmitting halts new particles but lets live ones finish, which the delayed
            // Destroy below allows for.
            StopParticles(activeChargingLoopVfx);

            if (immediate)
                Destroy(activeChargingLoopVfx);
            else
                Destroy(activeChargingLoopVfx, 0.25f);

            // The reference is cleared at once, so a new loop can be spawned while the old one is
            // still waiting to be destroyed.
            activeChargingLoopVfx = null;
        }

        private void PlayCompletionVfx()
        {
            if (completionVfxPrefab == null)
                return;

            Transform anchor = GetVfxAnchor();
            // Not parented, so the burst stays in place for its whole lifetime and does not move
            // with the seal.
            GameObject completionVfx = Instantiate(completionVfxPrefab, anchor.position, anchor.rotation);
            completionVfx.name = SealId + " Complete VFX";
            PlayParticles(completionVfx);
            Destroy(completionVfx, GetParticleLifetime(completionVfx));
        }

        private Transform GetVfxAnchor()
        {
            if (vfxAnchor == null)
                vfxAnchor = transform.Find("VFX Anchor");

            return vfxAnchor != null ? vfxAnchor : transform;
        }

        private static void ConfigureParticleLooping(GameObject vfxObject, bool shouldLoop)
        {
            // When looping isn't forced, the prefab's own loop settings are left as they are.
            if (!shouldLoop)
                return;

            ParticleSystem[] systems = vfxObject.GetComponentsInChildren<ParticleSystem>(true);

            for (int index = 0; index < systems.Length; index++)
            {
                ParticleSystem.MainModule main = systems[index].main;
                main.loop = true;
            }
        }

        private static void PlayParticles(GameObject vfxObject)
        {
            ParticleSystem[] systems = vfxObject.GetComponentsInChildren<ParticleSystem>(true);

            for (int index = 0; index < systems.Length; index++)
                systems[index].Play(true);
        }

        private static void StopParticles(GameObject vfxObject)
        {
            ParticleSystem[] systems = vfxObject.GetComponentsInChildren<ParticleSystem>(true);

            for (int index = 0; index < systems.Length; index++)
                systems[index].Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private float GetParticleLifetime(GameObject vfxObject)
        {
            // The delay is the largest of the configured lifetime and each system's duration plus
            // its maximum start lifetime. With 2.5 configured and a system of duration 1 and start
            // lifetime 2, the result is 3.
            float lifetime = completionVfxLifetime;
            ParticleSystem[] systems = vfxObject.GetComponentsInChildren<ParticleSystem>(true);

            for (int index = 0; index < systems.Length; index++)
            {
                ParticleSystem.MainModule main = systems[index].main;
                lifetime = Mathf.Max(lifetime, main.duration + main.startLifetime.constantMax);
            }

            return lifetime;
        }

        private void CreateRuntimeZoneVisuals()
        {
            // The outline is a closed thin loop through the four corners. The progress line is
            // open and thicker, and UpdateProgressOutline replaces its two placeholder points.
            outline = CreateSquareLine(SealId + " Zone", idleColor, 0.035f, true);
            progressOutline = CreateSquareLine(SealId + " Progress", chargingColor, 0.06f, false);
        }

        private LineRenderer CreateSquareLine(string lineName, Color color, float width, bool loop)
        {
            GameObject lineObject = new GameObject(lineName);
            lineObject.transform.SetParent(transform, false);
            lineObject.transform.localPosition = Vector3.zero;

            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = loop;
            line.positionCount = loop ? 4 : 2;
            line.startWidth = width;
            line.endWidth = width;
            line.startColor = color;
            line.endColor = color;
            line.sortingOrder = 9990;
            // A new material per line using the built-in Sprites/Default shader, recorded just
            // below so OnDestroy can free it.
            line.material = new Material(Shader.Find("Sprites/Default"));
            lineMaterials.Add(line.sharedMaterial);

            if (loop)
            {
                Vector2 half = zoneSize * 0.5f;
                // Corners go counter-clockwise from bottom-left, the same order
                // GetSquarePerimeterPoint walks, so the trace runs along the outline.
                line.SetPosition(0, new Vector3(-half.x, -half.y, 0f));
                line.SetPosition(1, new Vector3(half.x, -half.y, 0f));
                line.SetPosition(2, new Vector3(half.x, half.y, 0f));
                line.SetPosition(3, new Vector3(-half.x, half.y, 0f));
            }

            return line;
        }

        private void UpdateProgressOutline(Color color)
        {
            if (progressOutline == null)
                return;

            const int segments = 32;
            // Below 1/32 progress this still yields 2 points, so the line always has a drawable
            // segment; at 0.5 it is ceil(16) + 1 = 17 points over half the perimeter.
            int visibleSegments = Mathf.Max(2, Mathf.CeilToInt(segments * progress) + 1);
            progressOutline.positionCount = visibleSegments;
            // The trace closes only when complete. At progress 1 the last point wraps back to the
            // first, so the loop shows a full square.
            progressOutline.loop = complete;
            progressOutline.startColor = color;
            progressOutline.endColor = color;

            for (int index = 0; index < visibleSegments; index++)
            {
                // Points sit every 1/32 of the perimeter, so the corners (8, 16 and 24) are among
                // them, and the last is held at the current progress along the perimeter.
                float t = Mathf.Min(index / (float)segments, progress);
                Vector3 point = GetSquarePerimeterPoint(t);
                progressOutline.SetPosition(index, point);
            }
        }

        private Vector3 GetSquarePerimeterPoint(float progress01)
        {
            Vector2 half = zoneSize * 0.5f;
            // Each side takes a quarter of the range whatever its length, so on a non-square zone
            // the trace moves faster along the longer sides. Repeat maps 1 back to 0, the
            // bottom-left corner. Example: 0.3 becomes 1.2, which lands on the right side; in a
            // 2.2 zone that is 0.2 of the way up, y = -1.1 + 0.44 = -0.66.
            float edgeLength = Mathf.Repeat(progress01, 1f) * 4f;

            if (edgeLength < 1f)
                return new Vector3(Mathf.Lerp(-half.x, half.x, edgeLength), -half.y, 0f);

            if (edgeLength < 2f)
                return new Vector3(half.x, Mathf.Lerp(-half.y, half.y, edgeLength - 1f), 0f);

            if (edgeLength < 3f)
                return new Vector3(Mathf.Lerp(half.x, -half.x, edgeLength - 2f), half.y, 0f);

            return new Vector3(-half.x, Mathf.Lerp(half.y, -half.y, edgeLength - 3f), 0f);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = completeColor;
            // Drawing with the transform's matrix makes the gizmo match the rotated and scaled
            // zone. The matrix is reset afterwards so later gizmo drawing isn't affected.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(Vector3.zero, zoneSize);
            Gizmos.matrix = Matrix4x4.identity;
        }
    }

    /// <summary>
    /// The glow sprite is tinted emptyColor and serves as the empty background. A child "Glow Fill"
    /// sprite copies it, draws one sorting order above, and gets progress, colour, softness and the
    /// sprite's UV span through a property block for its shader.
    /// </summary>
    public class RunePillarProgressView : MonoBehaviour
    {
        [SerializeField] private bool quantizeProgress = true;
        /// <summary>
        /// OnValidate keeps this at 1 or more, so GetVisibleProgress never divides by zero.
        /// </summary>
        [SerializeField] private int progressSteps = 6;
        [SerializeField] private SpriteRenderer glowRenderer;
        [SerializeField] private Transform glowTransform;
        [SerializeField] private Color emptyColor = new Color(0.08f, 0.1f, 0.12f, 0.85f);
        [SerializeField] private Color activeColor = new Color(0f, 0.85f, 1f, 1f);
        [SerializeField] private Shader progressFillShader;
        [SerializeField, Range(0.001f, 0.25f)] private float fillSoftness = 0.02f;
        [SerializeField] private bool disableOriginalGlowColorAnimation = true;

        private const string FillRendererName = "Glow Fill";
        /// <summary>
        /// Shader property IDs are looked up once and shared by all instances.
        /// </summary>
        private static readonly int ProgressProperty = Shader.PropertyToID("_Progress");
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        private static readonly int FillSoftnessProperty = Shader.PropertyToID("_FillSoftness");
        private static readonly int FillUvBottomProperty = Shader.PropertyToID("_FillUvBottom");
        private static readonly int FillUvTopProperty = Shader.PropertyToID("_FillUvTop");

        private SpriteRenderer fillRenderer;
        private Material fillMaterial;
        private MaterialPropertyBlock fillPropertyBlock;
        private Vector3 baseGlowLocalPosition;
        private Vector3 baseGlowLocalScale = Vector3.one;
        /// <summary>
        /// Set once the glow's starting pose is stored; ApplyProgress does nothing until then.
        /// </summary>
        private bool hasBasePose;
        private float currentProgress;

        private void Awake()
        {
            CacheGlowRenderer();
            CacheBasePose();
            EnsureFillRenderer();
            ApplyProgress();
        }

        private void OnValidate()
        {
            progressSteps = Mathf.Max(1, progressSteps);
            CacheGlowRenderer();
        }

        private void OnDestroy()
        {
            if (fillMaterial != null)
                Destroy(fillMaterial);
        }

        public void SetProgress(float progress)
        {
            currentProgress = Mathf.Clamp01(progress);
            // Setup is repeated so a call made before Awake has run still finds the glow, pose and
            // fill. The lookups are skipped once their results are stored.
            CacheGlowRenderer();
            CacheBasePose();
            EnsureFillRenderer();
            ApplyProgress();
        }

        private void CacheGlowRenderer()
        {
            if (glowRenderer == null)
            {
                // Takes the first SpriteRenderer in hierarchy order whose object name contains
                // "Glow", inactive ones included.
                SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);

                for (int index = 0; index < renderers.Length; index++)
                {
                    if (renderers[index].gameObject.name.Contains("Glow"))
                    {
                        glowRenderer = renderers[index];
                        break;
                    }
                }
            }

            if (glowRenderer != null && glowTransform == null)
                glowTransform = glowRenderer.transform;

            if (disableOriginalGlowColorAnimation && glowRenderer != null)
                DisableGlowColorAnimation();
        }

        private void DisableGlowColorAnimation()
        {
            MonoBehaviour[] behaviours = glowRenderer.GetComponents<MonoBehaviour>();

            for (int index = 0; index < behaviours.Length; index++)
            {
                MonoBehaviour behaviour = behaviours[index];

                // The component is matched by type name only, so this needs no reference to that
                // type. Null entries, such as missing scripts, are skipped.
                if (behaviour == null || behaviour.GetType().Name != "SpriteColorAnimation")
                    continue;

                behaviour.enabled = false;
            }
        }

        private void CacheBasePose()
        {
            // The pose is recorded only once, so the values ApplyProgress writes back are never
            // taken as the new base.
            if (hasBasePose || glowTransform == null)
                return;

            baseGlowLocalPosition = glowTransform.localPosition;
            baseGlowLocalScale = glowTransform.localScale;
            hasBasePose = true;
        }

        private void EnsureFillRenderer()
        {
            if (glowRenderer == null || glowTransform == null)
                return;

            if (fillRenderer == null)
            {
                // A child with the fill name is reused if present, so repeated calls don't stack
                // up fill objects.
                Transform existing = glowTransform.Find(FillRendererName);

                if (existing != null)
                    fillRenderer = existing.GetComponent<SpriteRenderer>();
            }

            if (fillRenderer == null)
            {
                GameObject fillObject = new GameObject(FillRendererName);
                fillObject.transform.SetParent(glowTransform, false);
                fillObject.transform.localPosition = Vector3.zero;
                fillObject.transform.localRotation = Quaternion.identity;
                fillObject.transform.localScale = Vector3.one;
                fillRenderer = fillObject.AddComponent<SpriteRenderer>();
            }

            CopyGlowRendererSettings();
            EnsureFillMaterial();
        }

        private void CopyGlowRendererSettings()
        {
            fillRenderer.sprite = glowRenderer.sprite;
            fillRenderer.flipX = glowRenderer.flipX;
            fillRenderer.flipY = glowRenderer.flipY;
            fillRenderer.drawMode = glowRenderer.drawMode;
            fillRenderer.size = glowRenderer.size;
            fillRenderer.maskInteraction = glowRenderer.maskInteraction;
            fillRenderer.spriteSortPoint = glowRenderer.spriteSortPoint;
            fillRenderer.sortingLayerID = glowRenderer.sortingLayerID;
            // One order above the glow in the same layer, so the fill draws over it.
            fillRenderer.sortingOrder = glowRenderer.sortingOrder + 1;
            fillRenderer.enabled = true;
        }

        private void EnsureFillMaterial()
        {
            if (fillMaterial != null)
                return;

            // Shader choice goes: the assigned shader, then one found by name, then
            // Sprites/Default.
            Shader shader = progressFillShader != null
                ? progressFillShader
                : Shader.Find("TopDown/Rune Progress Sprite");

            if (shader == null)
                shader = Shader.Find("Sprites/Default");

            // Created only once per component and destroyed in OnDestroy.
            fillMaterial = new Material(shader)
            {
                name = "Runtime Rune Progress Fill"
            };

            fillRenderer.sharedMaterial = fillMaterial;
        }

        private void ApplyProgress()
        {
            if (glowRenderer == null || glowTransform == null || !hasBasePose)
                return;

            float visibleProgress = GetVisibleProgress();
            // The glow goes back to its stored pose and takes the empty colour on every update.
            glowTransform.localPosition = baseGlowLocalPosition;
            glowTransform.localScale = baseGlowLocalScale;
            glowRenderer.enabled = true;
            glowRenderer.color = emptyColor;

            if (fillRenderer == null)
                return;

            // The fill is hidden at zero progress, so the glow alone shows the empty state.
            fillRenderer.enabled = visibleProgress > 0f;
            fillRenderer.color = activeColor;

            if (fillPropertyBlock == null)
                fillPropertyBlock = new MaterialPropertyBlock();

            // Reading the current block first keeps any other values already set on the renderer.
            fillRenderer.GetPropertyBlock(fillPropertyBlock);
            fillPropertyBlock.SetFloat(ProgressProperty, visibleProgress);
            fillPropertyBlock.SetColor(ColorProperty, activeColor);
            fillPropertyBlock.SetFloat(FillSoftnessProperty, fillSoftness);
            SetSpriteUvRange(fillPropertyBlock);
            fillRenderer.SetPropertyBlock(fillPropertyBlock);
        }

        private float GetVisibleProgress()
        {
            if (!quantizeProgress)
                return currentProgress;

            // Rounds up to the next step. With 6 steps, 0.1 gives ceil(0.6) = 1, shown as 1/6; 0.5
            // stays at 3/6. Any progress above 0 shows at least one step, and only exactly 0 shows
            // nothing.
            return currentProgress <= 0f
                ? 0f
                : Mathf.Ceil(currentProgress * progressSteps) / progressSteps;
        }

        private void SetSpriteUvRange(MaterialPropertyBlock propertyBlock)
        {
            Sprite sprite = glowRenderer.sprite;

            // Without a sprite or texture the full 0 to 1 range is sent.
            if (sprite == null || sprite.texture == null)
            {
                propertyBlock.SetFloat(FillUvBottomProperty, 0f);
                propertyBlock.SetFloat(FillUvTopProperty, 1f);
                return;
            }

            // Gives the shader the sprite's own vertical UV span within its texture. A rect from
            // row 64 to 128 in a 256-pixel-tall texture gives 0.25 to 0.5.
            int textureHeight = sprite.texture.height;
            Rect textureRect = sprite.textureRect;
            propertyBlock.SetFloat(FillUvBottomProperty, textureRect.yMin / textureHeight);
            propertyBlock.SetFloat(FillUvTopProperty, textureRect.yMax / textureHeight);
        }
    }
}
