/*
 * A severed body part flown in fake 3D: it keeps a point on the floor plus a height above it,
 * moves the floor point by a planar velocity, pulls the height down with gravity, and draws the
 * sprite at the floor point raised by the height. Initialize must run first. During flight the
 * part spins and drops blood dots; it may bounce once with a sound and a small splash, and on
 * landing it stops, splashes again and rests. After the rest time it fades out and destroys
 * itself.
 */
using TopDown.Audio;
using UnityEngine;

namespace TopDown.Combat
{
    public class DismemberedPart : MonoBehaviour
    {
        private const int SortingOrderScale = 100;
        private const int SortingOrderOffset = 10000;
        private const int AirborneSortingBonus = 2;
        /// <summary>
        /// Trail dots are dropped only while the part is above this height, so none spawn while it
        /// skims the floor.
        /// </summary>
        private const float TrailMinHeight = 0.04f;

        private static Sprite sharedDropletSprite;

        private SpriteRenderer partRenderer;
        private float gravity = 14f;
        private float restSeconds = 9f;
        private float fadeSeconds = 2f;
        private Color trailColor = new Color(0.62f, 0.05f, 0.06f, 0.95f);
        private float trailInterval = 0.035f;
        private int bouncesLeft = 1;

        private Vector2 groundPosition;
        private Vector2 planarVelocity;
        private float height;
        private float verticalVelocity;
        private float spinDegreesPerSecond;
        private bool landed;
        private float trailTimer;
        private float restTimer;
        private Color restingColor = Color.white;

        private AudioCue landCue;
        private float bounceVolumeFalloff = 0.55f;
        private int groundImpactCount;

        public void Initialize(Vector2 launchDirection, float launchSpeed, float upwardSpeed, float startHeight, float gravityStrength, float spinSpeedDegrees, Color bloodTrailColor, float bloodTrailInterval, float restLifetimeSeconds, float fadeDurationSeconds, AudioCue groundLandCue = null, float landVolumeFalloff = 0.55f)
        {
            TryGetComponent(out partRenderer);

            float clampedStartHeight = Mathf.Max(0.05f, startHeight);
            // Where the part meets the floor, below where it spawned.
            groundPosition = new Vector2(transform.position.x, transform.position.y - clampedStartHeight);
            // A zero launch direction is replaced by a random one, so the part always travels
            // across the floor; the spin direction is also picked at random.
            planarVelocity = (launchDirection.sqrMagnitude > 0.0001f ? launchDirection.normalized : Random.insideUnitCircle.normalized) * launchSpeed;
            height = clampedStartHeight;
            verticalVelocity = upwardSpeed;
            gravity = Mathf.Max(0.1f, gravityStrength);
            spinDegreesPerSecond = spinSpeedDegrees * (Random.value < 0.5f ? -1f : 1f);

            trailColor = bloodTrailColor;
            trailInterval = Mathf.Max(0.01f, bloodTrailInterval);
            restSeconds = Mathf.Max(0.5f, restLifetimeSeconds);
            fadeSeconds = Mathf.Max(0.05f, fadeDurationSeconds);
            landCue = groundLandCue;
            bounceVolumeFalloff = Mathf.Clamp(landVolumeFalloff, 0.05f, 1f);
            groundImpactCount = 0;

            if (partRenderer != null)
            {
                restingColor = partRenderer.color;
            }

            // The position written here equals the spawn point (floor point plus start height);
            // the call mainly sets the sorting order before the first frame.
            ApplyPose();
        }

        private void Update()
        {
            if (landed)
            {
                UpdateResting();
                return;
            }

            UpdateFlight();
        }

        private void UpdateFlight()
        {
            float deltaTime = Time.deltaTime;

            // Traveling across the ground and rising/falling are independent axes.
            groundPosition += planarVelocity * deltaTime;

            verticalVelocity -= gravity * deltaTime;
            height += verticalVelocity * deltaTime;

            transform.Rotate(0f, 0f, spinDegreesPerSecond * deltaTime);

            trailTimer += deltaTime;
            // A loop rather than an if, so a long frame still drops one dot per elapsed interval;
            // the timer is used up even below TrailMinHeight, so low passes do not save up dots
            // for later.
            while (trailTimer >= trailInterval)
            {
                trailTimer -= trailInterval;
                if (height > TrailMinHeight)
                {
                    SpawnTrailDroplet(false);
                }
            }

            // The downward check keeps the frame right after a bounce, when the height is still
            // near zero but the velocity points up, from counting as another impact.
            if (height <= 0f && verticalVelocity < 0f)
            {
                height = 0f;
                PlayLandImpactSfx();
                // The part bounces only when falling faster than 1.2 per second: a hit at 5 sends
                // it back up at 1.9 and cuts floor speed and spin to 45%. A slower hit, or one
                // after the single bounce is spent, ends the flight.
                if (bouncesLeft > 0 && Mathf.Abs(verticalVelocity) > 1.2f)
                {
                    // A small bounce off the floor before sliding to a stop.
                    bouncesLeft--;
                    verticalVelocity = -verticalVelocity * 0.38f;
                    planarVelocity *= 0.45f;
                    spinDegreesPerSecond *= 0.45f;
                    SpawnLandingSplash(3);
                }
                else
                {
                    landed = true;
                    verticalVelocity = 0f;
                    planarVelocity = Vector2.zero;
                    SpawnLandingSplash(5);
                }
            }

            ApplyPose();
        }

        private void PlayLandImpactSfx()
        {
            if (landCue == null)
            {
                return;
            }

            // With the default falloff of 0.55, the first impact plays at full volume, the second
            // at 0.55 and a third at about 0.30.
            float volumeMultiplier = Mathf.Pow(bounceVolumeFalloff, groundImpactCount);
            groundImpactCount++;
            GameAudio.PlaySfx(landCue, transform.position, volumeMultiplier);
        }

        private void UpdateResting()
        {
            restTimer += Time.deltaTime;
            // The part keeps full color for the rest time, then alpha falls linearly over the fade
            // time and the object is destroyed; with a 9 s rest and a 2 s fade, it is half faded
            // at 10 s and gone at 11 s.
            if (restTimer <= restSeconds)
            {
                return;
            }

            float fadeProgress = (restTimer - restSeconds) / fadeSeconds;
            if (fadeProgress >= 1f)
            {
                Destroy(gameObject);
                return;
            }

            if (partRenderer != null)
            {
                Color faded = restingColor;
                faded.a = restingColor.a * (1f - fadeProgress);
                partRenderer.color = faded;
            }
        }

        private void ApplyPose()
        {
            transform.position = new Vector3(groundPosition.x, groundPosition.y + height, 0f);

            if (partRenderer != null)
            {
                // Sorting follows the ground position rather than the visual height, so parts lower on the ground (smaller Y) draw in front of higher ones.
                int sortingOrder = SortingOrderOffset - Mathf.RoundToInt(groundPosition.y * SortingOrderScale);
                if (!landed && height > 0.01f)
                {
                    sortingOrder += AirborneSortingBonus;
                }

                partRenderer.sortingOrder = sortingOrder;
            }
        }

        private void SpawnTrailDroplet(bool splash)
        {
            Vector2 offset = Random.insideUnitCircle * 0.06f;
            Vector2 dropletPosition = (Vector2)transform.position + offset;

            var dropletObject = new GameObject("Blood Trail Droplet");
            dropletObject.transform.position = dropletPosition;
            dropletObject.transform.localScale = Vector3.one * Random.Range(0.7f, 1.5f);

            var dropletRenderer = dropletObject.AddComponent<SpriteRenderer>();
            dropletRenderer.sprite = GetDropletSprite();
            dropletRenderer.color = trailColor;
            if (partRenderer != null)
            {
                dropletRenderer.sortingLayerID = partRenderer.sortingLayerID;
                // One order above the part, so the dots draw on top of the part that drops them.
                dropletRenderer.sortingOrder = partRenderer.sortingOrder + 1;
            }

            var droplet = dropletObject.AddComponent<BloodTrailDroplet>();
            // Splash dots live 0.45 to 0.8 s and drift in a random direction at up to 1.4 per
            // second; trail dots live 0.2 to 0.4 s and drift downward, so they read as falling
            // blood.
            droplet.Configure(
                splash ? Random.Range(0.45f, 0.8f) : Random.Range(0.2f, 0.4f),
                splash ? Random.insideUnitCircle * 1.4f : Vector2.down * Random.Range(0.4f, 1.2f)
            );
        }

        private void SpawnLandingSplash(int dropletCount)
        {
            for (int i = 0; i < dropletCount; i++)
            {
                SpawnTrailDroplet(true);
            }
        }

        private static Sprite GetDropletSprite()
        {
            if (sharedDropletSprite != null)
            {
                return sharedDropletSprite;
            }

            const int size = 4;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            float center = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The 0.6 tolerance past the centre distance trims only the corner pixels, so
                    // the 4 by 4 texture reads as a round dot; at 32 pixels per unit it is 0.125
                    // units wide before the random scale.
                    bool inside = (new Vector2(x, y) - new Vector2(center, center)).sqrMagnitude <= center * center + 0.6f;
                    texture.SetPixel(x, y, inside ? Color.white : Color.clear);
                }
            }

            texture.Apply(false, false);
            sharedDropletSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 32f);
            return sharedDropletSprite;
        }
    }
}
