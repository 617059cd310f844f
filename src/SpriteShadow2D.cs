/*
 * Draws a flat, tinted copy of one or more sprites as a fake cast shadow, using Unlit
 * SpriteRenderers so no 2D lights are needed. Source renderers are gathered into a list, and one
 * child renderer per source is kept under a single "shadow (auto)" child. That root's transform
 * squashes, flips, rotates and slides the parts toward the projection angle. LateUpdate drives
 * ApplyShadow, which gets the feet point, angle and alpha from GodRayController, then copies
 * sprites, positions, colors and sorting orders onto the parts. The source list, shadow parts and
 * last-sprite list share indexes, so they must grow together.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Proyección rasterizada estilo ISO: el mismo sprite se rasteriza en shader Unlit y se deforma
/// (aplastado + desliz + estiramiento) en la dirección del rayo dominante.
///
/// Regla de oro: renderer del jugador Unlit ⇒ sombra Unlit. Meter sombra Lit abajo sin Light2D = invisible.
/// Aquí no necesitas Light2D ni Shadow Caster.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
public class SpriteShadow2D : MonoBehaviour
{
    /// <summary>
    /// EveryFrame re-resolves the shadow sprites on every pass. Static does one full pass in play
    /// mode; after that, if both god ray options are on, it only updates angle, alpha and sorting.
    /// </summary>
    public enum UpdateMode
    {
        EveryFrame,
        Static
    }

    [Header("Fuente")]
    [Tooltip("Sprite principal (o el primero de un prop multiparte).")]
    [SerializeField] private SpriteRenderer source;
    [Tooltip("Partes extra del mismo prop (p. ej. Upper de un árbol PF Plant). Se proyectan juntas.")]
    [SerializeField] private SpriteRenderer[] additionalSources;
    [SerializeField] private UpdateMode updateMode;
    [Tooltip("Si no hay sources asignados, busca hijos llamados Lower/Upper (y el SpriteRenderer local).")]
    [SerializeField] private bool autoFindParts = true;

    [Header("Forma")]
    [Tooltip("Offset de los pies respecto al pivot del source (estable entre frames de animación). Ignorado si Auto Feet Offset.")]
    [SerializeField] private Vector2 feetOffset = new Vector2(0f, -0.5f);
    [Tooltip("Si está activo, los pies = borde inferior del sprite (bien para props). Desactívalo en characters con ataques que cambian el bounds.")]
    [SerializeField] private bool autoFeetOffset = true;
    [SerializeField, Range(0.1f, 1.5f), Tooltip("Aplastamiento vertical de la sombra (1 = altura del sprite).")]
    private float squash = 0.45f;
    [SerializeField, Range(0.5f, 2.5f), Tooltip("Estiramiento horizontal de la sombra.")]
    private float stretch = 1.1f;
    [SerializeField, Range(0f, 2f), Tooltip("Desliz de la sombra en la dirección del rayo. Se aplica al 25% para no adelantar el contacto en los pies.")]
    private float projectionLength = 0.55f;

    [Header("Ángulo")]
    [Tooltip("Si está activo, el ángulo sigue al GodRayController dominante. Si no, usa Manual Angle.")]
    [SerializeField] private bool followGodRays = true;
    [SerializeField, Range(-90f, 90f), Tooltip("Ángulo de proyección manual (grados). 0 = hacia abajo en pantalla.")]
    private float manualAngle = 20f;

    [Header("Color / reacción a rayos")]
    [SerializeField] private Color shadowColor = new Color(0f, 0f, 0f, 1f);
    [SerializeField, Range(0f, 1f)] private float alphaOutsideRay = 0.22f;
    [SerializeField, Range(0f, 1f)] private float alphaInsideRay = 0.5f;
    [SerializeField, Tooltip("Si está desactivado, usa siempre alphaOutsideRay.")]
    private bool reactToGodRays = true;

    [Header("Sorting")]
    [SerializeField] private int sortingOrderOffset = -1;

    [Header("Build / Material")]
    [Tooltip("Material Unlit de sombra. Obligatorio en builds: Shader.Find suele fallar y el Lit por defecto queda invisible sin luz.")]
    [SerializeField] private Material shadowMaterial;

    /// <summary>
    /// _sources, _shadowParts and _lastSprites are matched by index: part i mirrors source i, and
    /// _lastSprites[i] holds the source sprite last copied to that part.
    /// </summary>
    private readonly List<SpriteRenderer> _sources = new List<SpriteRenderer>(4);
    private readonly List<SpriteRenderer> _shadowParts = new List<SpriteRenderer>(4);
    private readonly List<Sprite> _lastSprites = new List<Sprite>(4);
    private Transform _shadowRoot;
    /// <summary>
    /// Set after the first LateUpdate pass; OnEnable clears it so a re-enabled Static shadow gets
    /// one more full pass.
    /// </summary>
    private bool _staticApplied;

    /// <summary>
    /// One Unlit material, created on demand and shared by every instance that has no
    /// shadowMaterial assigned.
    /// </summary>
    private static Material _sharedUnlitMaterial;
    /// <summary>
    /// Name-to-sprite lookup for attack counterparts, shared by all instances and filled from a
    /// scan of every loaded sprite.
    /// </summary>
    private static readonly Dictionary<string, Sprite> SpriteByNameCache = new Dictionary<string, Sprite>(64);

    private void Awake()
    {
        RebuildSources();
        EnsureShadowObjects();
    }

    private void OnEnable()
    {
        RebuildSources();
        EnsureShadowObjects();
        _staticApplied = false;
        // A forced pass copies the sprites even if they equal the ones recorded before the
        // component was disabled.
        ApplyShadow(true);
    }

    private void OnDisable()
    {
        // This only hides the shadow root; EnsureShadowObjects reactivates and reuses it on the
        // next enable.
        if (_shadowRoot != null) _shadowRoot.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (_shadowRoot == null) return;
        // Destroy is only allowed in play mode; under ExecuteAlways in the editor the object has
        // to be removed with DestroyImmediate.
        if (Application.isPlaying)
            Destroy(_shadowRoot.gameObject);
        else
            DestroyImmediate(_shadowRoot.gameObject);
        _shadowRoot = null;
        _shadowParts.Clear();
    }

    private void LateUpdate()
    {
        // The Static shortcut applies only in play mode, so in the editor every LateUpdate still
        // runs a full pass and inspector changes show at once.
        if (updateMode == UpdateMode.Static && _staticApplied && Application.isPlaying)
        {
            if (reactToGodRays && followGodRays)
                UpdateReactiveOnly();
            return;
        }
        ApplyShadow(false);
        _staticApplied = true;
    }

    private void RebuildSources()
    {
        // Sources are taken in this order: the explicit source, then additionalSources. Only if
        // both yield nothing does it try the Lower/Upper children, then this object's renderer,
        // then the first child renderer found.
        _sources.Clear();
        if (source != null)
            AddSourceUnique(source);

        if (additionalSources != null)
        {
            for (int i = 0; i < additionalSources.Length; i++)
                AddSourceUnique(additionalSources[i]);
        }

        if (_sources.Count == 0 && autoFindParts)
        {
            Transform lower = transform.Find("Lower");
            Transform upper = transform.Find("Upper");
            if (lower != null && lower.TryGetComponent<SpriteRenderer>(out SpriteRenderer lowerRenderer))
                AddSourceUnique(lowerRenderer);
            if (upper != null && upper.TryGetComponent<SpriteRenderer>(out SpriteRenderer upperRenderer))
                AddSourceUnique(upperRenderer);

            if (_sources.Count == 0)
            {
                if (TryGetComponent<SpriteRenderer>(out SpriteRenderer self))
                    AddSourceUnique(self);
                else
                {
                    SpriteRenderer anyChild = GetComponentInChildren<SpriteRenderer>();
                    // This may find nothing; AddSourceUnique drops a null renderer.
                    AddSourceUnique(anyChild);
                }
            }
        }

        // Stores the first found renderer, and the other parts after it, so later rebuilds skip
        // the child search and still keep every part.
        if (source == null && _sources.Count > 0)
        {
            source = _sources[0];
            additionalSources = _sources.GetRange(1, _sources.Count - 1).ToArray();
        }
    }

    private void AddSourceUnique(SpriteRenderer renderer)
    {
        // Skips null and repeated renderers, and any renderer whose lowercase name marks it as a
        // shadow, including the generated root, so those are never used as sources.
        if (renderer == null || _sources.Contains(renderer)) return;
        string rendererName = renderer.name.ToLowerInvariant();
        if (rendererName == "shadow"
            || rendererName.StartsWith("shadow (auto)")
            || rendererName.StartsWith("shadow1")
            || rendererName.StartsWith("shadow2")
            || rendererName.StartsWith("shadow3")
            || rendererName.StartsWith("shadow4")
            || rendererName.Contains("tx shadow"))
            return;
        _sources.Add(renderer);
    }

    private void EnsureShadowObjects()
    {
        // Purging runs first, so _shadowRoot already points at the single surviving "shadow
        // (auto)" child before the lookup below.
        PurgeDuplicateShadowRoots();

        if (_shadowRoot == null)
        {
            // Reuses a root already in the hierarchy, for example one left by an earlier pass,
            // instead of stacking a new one.
            Transform existing = transform.Find("shadow (auto)");
            if (existing != null)
                _shadowRoot = existing;
            else
            {
                GameObject root = new GameObject("shadow (auto)");
                root.transform.SetParent(transform, false);
                _shadowRoot = root.transform;
            }
        }

        // Turns the root back on after OnDisable hid it, but only while this component is active
        // and enabled.
        if (!_shadowRoot.gameObject.activeSelf && isActiveAndEnabled)
            _shadowRoot.gameObject.SetActive(true);

        Material material = ResolveShadowMaterial();
        // Adds one part per source, reusing children named part_0, part_1 and so on when they
        // exist. Parts are never removed here, so the count only grows.
        while (_shadowParts.Count < _sources.Count)
        {
            int index = _shadowParts.Count;
            Transform existingPart = _shadowRoot.Find($"part_{index}");
            SpriteRenderer renderer;
            if (existingPart == null)
            {
                GameObject part = new GameObject($"part_{index}");
                part.transform.SetParent(_shadowRoot, false);
                renderer = part.AddComponent<SpriteRenderer>();
            }
            else if (!existingPart.TryGetComponent<SpriteRenderer>(out renderer))
            {
                renderer = existingPart.gameObject.AddComponent<SpriteRenderer>();
            }

            _shadowParts.Add(renderer);
            // Keeps _lastSprites the same length as _shadowParts; a null entry makes the next pass
            // copy the sprite.
            _lastSprites.Add(null);
        }

        for (int i = 0; i < _shadowParts.Count; i++)
        {
            // Parts past the current source count are kept but deactivated: three parts and two
            // sources leave part_2 inactive.
            bool enabled = i < _sources.Count;
            if (_shadowParts[i] == null) continue;

            if (material != null)
                _shadowParts[i].sharedMaterial = material;

            if (_shadowParts[i].gameObject.activeSelf != enabled)
                _shadowParts[i].gameObject.SetActive(enabled);
        }

        // Any SpriteRenderer on the root itself is emptied and disabled; only the part_N children
        // draw the shadow.
        if (_shadowRoot.TryGetComponent<SpriteRenderer>(out SpriteRenderer rootRenderer))
        {
            rootRenderer.enabled = false;
            rootRenderer.sprite = null;
        }
    }

    private void PurgeDuplicateShadowRoots()
    {
        // Scans the direct children named "shadow (auto)". The current root, or else the first
        // match, is the starting candidate.
        Transform primary = _shadowRoot;
        List<Transform> toDestroy = new List<Transform>();

        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child == null || child.name != "shadow (auto)") continue;

            if (primary == null)
            {
                primary = child;
                continue;
            }

            if (child == primary) continue;

            // Conservamos la copia que ya tiene hijos; las demás se destruyen.
            if (primary.childCount == 0 && child.childCount > 0)
            {
                toDestroy.Add(primary);
                primary = child;
            }
            else
            {
                toDestroy.Add(child);
            }
        }

        _shadowRoot = primary;
        // Destruction waits until the scan ends, because DestroyImmediate in edit mode would shift
        // the child indexes the loop walks.
        for (int i = 0; i < toDestroy.Count; i++)
        {
            if (toDestroy[i] == null) continue;
            if (Application.isPlaying)
                Destroy(toDestroy[i].gameObject);
            else
                DestroyImmediate(toDestroy[i].gameObject);
        }
    }

    private Material ResolveShadowMaterial()
    {
        // Lookup order: the inspector material, then the shared static one, then a new material
        // from the URP 2D Unlit sprite shader or Sprites/Default, and last the first source's own
        // material.
        if (shadowMaterial != null) return shadowMaterial;
        if (_sharedUnlitMaterial != null) return _sharedUnlitMaterial;

        Shader unlit = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
        if (unlit == null) unlit = Shader.Find("Sprites/Default");
        if (unlit != null)
        {
            // HideAndDontSave keeps this runtime material out of the hierarchy and out of saved
            // scenes.
            _sharedUnlitMaterial = new Material(unlit)
            {
                name = "SpriteShadow2D_Unlit (Shared)",
                hideFlags = HideFlags.HideAndDontSave
            };
            return _sharedUnlitMaterial;
        }

        // Último recurso: material del primer source (puede ser Lit; la sombra quedaría invisible sin Light2D).
        if (_sources.Count > 0 && _sources[0] != null && _sources[0].sharedMaterial != null)
            return _sources[0].sharedMaterial;

        return null;
    }

    private void ApplyShadow(bool force)
    {
        // An empty list, for example when parts were added after OnEnable, triggers another search
        // before the pass gives up.
        if (_sources.Count == 0)
            RebuildSources();
        EnsureShadowObjects();
        if (_shadowRoot == null || _sources.Count == 0) return;

        // Feet, angle and alpha are resolved once per pass and shared by all parts.
        Vector2 feetLocal = ResolveFeetOffset();
        float angleDeg = ResolveProjectionAngle(out float coverage);
        float alpha = ResolveAlpha(coverage);

        float angleRad = angleDeg * Mathf.Deg2Rad;
        // A unit vector pointing down-screen at 0 degrees and turning with the angle; 20 degrees
        // gives about (0.34, -0.94).
        Vector2 castDir = new Vector2(Mathf.Sin(angleRad), -Mathf.Cos(angleRad));

        // Only a quarter of projectionLength moves the root: the default 0.55 slides it about 0.14
        // units along castDir, keeping the shadow near the feet.
        float slide = projectionLength * 0.25f;
        _shadowRoot.localPosition = new Vector3(
            feetLocal.x + castDir.x * slide,
            feetLocal.y + castDir.y * slide,
            0.01f);
        // Rotating the root tilts every part together toward the ray.
        _shadowRoot.localRotation = Quaternion.Euler(0f, 0f, angleDeg);
        // The negative Y scale mirrors the parts so a sprite above the feet hangs below them. With
        // defaults, the shadow is 1.1 times as wide and 0.45 times as tall as the sprite.
        _shadowRoot.localScale = new Vector3(Mathf.Abs(stretch), -Mathf.Abs(squash), 1f);

        Color baseColor = shadowColor;
        baseColor.a = alpha;

        int minOrder = int.MaxValue;
        int curLayerID = 0;
        bool anyVisible = false;

        for (int i = 0; i < _sources.Count; i++)
        {
            SpriteRenderer sr = _sources[i];
            SpriteRenderer shadow = _shadowParts[i];
            if (sr == null || shadow == null) continue;

            // A disabled, empty or inactive source hides its shadow part too.
            bool showPart = sr.enabled && sr.sprite != null && sr.gameObject.activeInHierarchy;
            shadow.enabled = showPart;
            if (!showPart) continue;

            anyVisible = true;

            // Sprite, flips and the recorded sprite are refreshed on a forced pass, when the
            // source sprite changed, or on every pass in EveryFrame mode.
            if (force || _lastSprites[i] != sr.sprite || updateMode == UpdateMode.EveryFrame)
            {
                shadow.sprite = ResolveShadowSprite(sr.sprite, out bool useVerticalMirror);
                shadow.flipX = sr.flipX;
                shadow.flipY = useVerticalMirror;
                _lastSprites[i] = sr.sprite;
            }

            Vector2 srcPivotLocal = LocalPointOfRendererPivot(sr);
            // This is the offset from the feet to the source pivot in the root's space. The root's
            // scale and rotation then squash and flip it, so with default squash a pivot 1 unit
            // above the feet ends up about 0.45 below them.
            Vector2 local = srcPivotLocal - feetLocal;
            shadow.transform.localPosition = new Vector3(local.x, local.y, 0f);
            shadow.transform.localRotation = Quaternion.identity;
            shadow.transform.localScale = Vector3.one;
            shadow.color = baseColor;
            shadow.sortingLayerID = sr.sortingLayerID;
            // The layer of the last visible source wins and is copied to every part in the loop
            // below.
            curLayerID = sr.sortingLayerID;
            minOrder = Mathf.Min(minOrder, sr.sortingOrder);
        }

        if (!anyVisible) return;

        // Keeps the parts' relative order just under their sources: source orders 5 and 7 with
        // offset -1 give shadow orders 4 and 6.
        int shadowOrderBase = minOrder + sortingOrderOffset;
        for (int i = 0; i < _sources.Count && i < _shadowParts.Count; i++)
        {
            if (_shadowParts[i] == null || !_shadowParts[i].enabled) continue;
            _shadowParts[i].sortingLayerID = curLayerID;
            int srcOrder = _sources[i] != null ? _sources[i].sortingOrder : minOrder;
            _shadowParts[i].sortingOrder = shadowOrderBase + (srcOrder - minOrder);
        }
    }

    private void UpdateReactiveOnly()
    {
        // A lighter pass for Static mode. It recomputes alpha, root angle, slide and sorting from
        // a fresh feet point, but leaves part sprites and part positions as the last full pass set
        // them.
        if (_shadowRoot == null || _sources.Count == 0) return;

        Vector2 feetLocal = ResolveFeetOffset();
        float coverage = GodRayController.GetMaxCoverage(transform.TransformPoint(feetLocal), out GodRayController dominant);
        float alpha = ResolveAlpha(coverage);
        Color baseColor = shadowColor;
        baseColor.a = alpha;

        for (int i = 0; i < _shadowParts.Count && i < _sources.Count; i++)
        {
            if (_shadowParts[i] == null || !_shadowParts[i].enabled) continue;
            _shadowParts[i].color = baseColor;
        }

        // When no dominant controller is found, this falls back to ResolveProjectionAngle, which
        // tries the first active controller and then manualAngle.
        float angleDeg = followGodRays && dominant != null ? dominant.RayAngle : ResolveProjectionAngle(out _);
        float angleRad = angleDeg * Mathf.Deg2Rad;
        Vector2 castDir = new Vector2(Mathf.Sin(angleRad), -Mathf.Cos(angleRad));
        _shadowRoot.localRotation = Quaternion.Euler(0f, 0f, angleDeg);
        _shadowRoot.localScale = new Vector3(Mathf.Abs(stretch), -Mathf.Abs(squash), 1f);
        float slide = projectionLength * 0.25f;
        _shadowRoot.localPosition = new Vector3(
            feetLocal.x + castDir.x * slide,
            feetLocal.y + castDir.y * slide,
            0.01f);

        int minOrder = int.MaxValue;
        int curLayerID = 0;
        // Unlike ApplyShadow, this counts every non-null source whether or not its part is
        // visible, and the last one sets the layer.
        for (int i = 0; i < _sources.Count; i++)
        {
            if (_sources[i] == null) continue;
            minOrder = Mathf.Min(minOrder, _sources[i].sortingOrder);
            curLayerID = _sources[i].sortingLayerID;
        }

        int shadowOrderBase = minOrder + sortingOrderOffset;
        for (int i = 0; i < _sources.Count && i < _shadowParts.Count; i++)
        {
            if (_shadowParts[i] == null || !_shadowParts[i].enabled || _sources[i] == null) continue;
            _shadowParts[i].sortingLayerID = curLayerID;
            _shadowParts[i].sortingOrder = shadowOrderBase + (_sources[i].sortingOrder - minOrder);
        }
    }

    private Vector2 ResolveFeetOffset()
    {
        // The result is in this object's local space.
        if (_sources.Count == 0) return feetOffset;
        if (!autoFeetOffset)
        {
            SpriteRenderer primary = _sources[0];
            if (primary == null) return feetOffset;
            // Manual mode adds feetOffset to the first source's pivot: a pivot at (0, 0.2) with
            // the default (0, -0.5) gives (0, -0.3).
            return LocalPointOfRendererPivot(primary) + feetOffset;
        }

        // Auto mode takes the bottom-center of whichever part's sprite reaches lowest. Its X comes
        // from that one part, not from an average of all parts.
        float minY = float.PositiveInfinity;
        float centerX = 0f;
        bool any = false;
        for (int i = 0; i < _sources.Count; i++)
        {
            SpriteRenderer sr = _sources[i];
            if (sr == null || sr.sprite == null) continue;
            Vector2 point = LocalPointOfRendererBottom(sr);
            if (point.y < minY)
            {
                minY = point.y;
                centerX = point.x;
                any = true;
            }
        }
        // With no usable sprite, the raw feetOffset is returned without adding a pivot.
        if (!any) return feetOffset;
        return new Vector2(centerX, minY);
    }

    private Vector2 LocalPointOfRendererPivot(SpriteRenderer renderer)
    {
        // The renderer's transform position, which is its pivot, expressed in this object's local
        // space.
        Vector3 world = renderer.transform.position;
        Vector3 local = transform.InverseTransformPoint(world);
        return new Vector2(local.x, local.y);
    }

    /// <summary>
    /// Los sprites de ataque usan el frame de la dirección vertical opuesta como sombra;
    /// si ese frame no existe, se refleja verticalmente el original.
    /// </summary>
    private static Sprite ResolveShadowSprite(Sprite source, out bool mirrorVertical)
    {
        mirrorVertical = false;
        if (source == null) return null;

        string spriteName = source.name;
        // Only sprite names containing "Attack", in any case, are swapped; other sprites cast
        // their own shape.
        if (spriteName.IndexOf("Attack", System.StringComparison.OrdinalIgnoreCase) < 0)
            return source;

        if (!TryGetVerticalShadowCounterpartName(spriteName, out string counterpartName))
            return source;

        Sprite counterpart = FindSpriteByName(counterpartName);
        if (counterpart != null)
            return counterpart;

        // If no counterpart is loaded, the frame is kept and flipped vertically through flipY
        // instead.
        mirrorVertical = true;
        return source;
    }

    /// <summary>NE/SE, NW/SW, N/S swap.</summary>
    private static bool TryGetVerticalShadowCounterpartName(string spriteName, out string counterpartName)
    {
        counterpartName = null;

        // Direction tags are matched case-sensitively, and Replace swaps every occurrence:
        // "Hero_Attack_NE-Sheet_3" becomes "Hero_Attack_SE-Sheet_3". Names without a tag return
        // false and keep their own sprite.
        if (spriteName.IndexOf("_NE-Sheet", System.StringComparison.Ordinal) >= 0)
        {
            counterpartName = spriteName.Replace("_NE-Sheet", "_SE-Sheet");
            return true;
        }
        if (spriteName.IndexOf("_SE-Sheet", System.StringComparison.Ordinal) >= 0)
        {
            counterpartName = spriteName.Replace("_SE-Sheet", "_NE-Sheet");
            return true;
        }
        if (spriteName.IndexOf("_NW-Sheet", System.StringComparison.Ordinal) >= 0)
        {
            counterpartName = spriteName.Replace("_NW-Sheet", "_SW-Sheet");
            return true;
        }
        if (spriteName.IndexOf("_SW-Sheet", System.StringComparison.Ordinal) >= 0)
        {
            counterpartName = spriteName.Replace("_SW-Sheet", "_NW-Sheet");
            return true;
        }
        if (spriteName.IndexOf("_N-Sheet", System.StringComparison.Ordinal) >= 0)
        {
            counterpartName = spriteName.Replace("_N-Sheet", "_S-Sheet");
            return true;
        }
        if (spriteName.IndexOf("_S-Sheet", System.StringComparison.Ordinal) >= 0)
        {
            counterpartName = spriteName.Replace("_S-Sheet", "_N-Sheet");
            return true;
        }

        return false;
    }

    private static Sprite FindSpriteByName(string spriteName)
    {
        // A cached sprite that has since been unloaded compares as null and forces a rescan.
        if (SpriteByNameCache.TryGetValue(spriteName, out Sprite cached) && cached != null)
            return cached;

        // Scans every Sprite object currently loaded and caches each one by name. With repeated
        // names the last one scanned is kept, and a name that is still missing returns null.
        Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
        for (int i = 0; i < sprites.Length; i++)
        {
            Sprite candidate = sprites[i];
            if (candidate == null || string.IsNullOrEmpty(candidate.name)) continue;
            SpriteByNameCache[candidate.name] = candidate;
        }

        return SpriteByNameCache.TryGetValue(spriteName, out Sprite hit) ? hit : null;
    }

    private Vector2 LocalPointOfRendererBottom(SpriteRenderer renderer)
    {
        // The bottom-center of the sprite's bounds in the renderer's space is converted through
        // world space into this object's local space, so the part's own scale and offset count.
        Bounds bounds = renderer.sprite.bounds;
        Vector3 world = renderer.transform.TransformPoint(new Vector3(bounds.center.x, bounds.min.y, 0f));
        Vector3 local = transform.InverseTransformPoint(world);
        return new Vector2(local.x, local.y);
    }

    private float ResolveProjectionAngle(out float coverage)
    {
        // Coverage stays 0 when the angle is manual, so ResolveAlpha then yields alphaOutsideRay.
        coverage = 0f;
        if (!followGodRays)
            return manualAngle;

        Vector2 feetLocal = ResolveFeetOffset();
        Vector2 feetWorld = transform.TransformPoint(feetLocal);
        coverage = GodRayController.GetMaxCoverage(feetWorld, out GodRayController dominant);
        if (dominant != null)
            return dominant.RayAngle;

        IReadOnlyList<GodRayController> active = GodRayController.Active;
        // Without a dominant controller, the first active controller still sets the angle, while
        // coverage keeps the value GetMaxCoverage returned.
        if (active is { Count: > 0 } && active[0] != null)
            return active[0].RayAngle;

        return manualAngle;
    }

    private float ResolveAlpha(float coverage)
    {
        if (!reactToGodRays) return alphaOutsideRay;
        // Coverage is clamped to 0..1 and blends the two alphas: with defaults, 0.5 gives 0.22 +
        // 0.28 × 0.5 = 0.36.
        return Mathf.Lerp(alphaOutsideRay, alphaInsideRay, Mathf.Clamp01(coverage));
    }
}
