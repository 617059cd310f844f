/*
 * Links a pooled light object back to its owning GodRayLight2D.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[AddComponentMenu("")]
public class GodRayPooledLightMarker : MonoBehaviour
{
    public GodRayLight2D Owner;
}
