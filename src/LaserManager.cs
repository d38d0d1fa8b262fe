/*
 * Mounts a laser emitter on a 2D surface and sizes its particle beam to the distance it can reach.
 * Each FixedUpdate compares the mounting side and the firing side with cached copies, and only on
 * a change rotates and snaps the body or turns the cannon. A raycast against interactiveLayers
 * then sets the beam's lifetime and particle cap, and a hit on an object tagged Player calls its
 * Dead method.
 */
using UnityEngine;

[AddComponentMenu("Goroons/Laser Manager")]
public class LaserManager : MonoBehaviour
{
    public enum Directions { Up = 1, Right, Left, Down };
    public Directions direction = Directions.Right;
    public Directions surfacePlacement = Directions.Down;
    /// <summary>
    /// Cached values that start at Up; Start makes them differ from the public settings so the
    /// first UpdateLaser applies both.
    /// </summary>
    Directions currentPlacement = Directions.Up;
    Directions currentDirection = Directions.Up;
    Vector3 laserDirection = Vector3.zero;

    public Transform cannon;

    public ParticleSystem beam;

    /// <summary>
    /// Larger values give shorter lifetimes and fewer particles for the same distance.
    /// </summary>
    [Range(5f, 6)]
    public float laserLimiter = 5.7f;

    public LayerMask interactiveLayers;

    // Start is called before the first frame update
    void Start()
    {
        if (currentPlacement == surfacePlacement)
        {
            currentPlacement = Directions.Right;
        }
        if (currentDirection == direction)
        {
            currentDirection = Directions.Right;
        }

        UpdateLaser(true);
    }

    void LaserDirection ()
    {
        // Right with no cannon rotation is the default, which the switch keeps when
        // currentDirection is Right.
        laserDirection = Vector3.right;
        cannon.rotation = Quaternion.Euler(0, 0, 0);

        switch (currentDirection)
        {
            case Directions.Up:
                cannon.rotation = Quaternion.Euler(0, 0, 90);
                laserDirection = Vector3.up;
                break;
            case Directions.Left:
                cannon.rotation = Quaternion.Euler(0, 0, 180);
                laserDirection = -Vector3.right;
                break;
            case Directions.Down:
                cannon.rotation = Quaternion.Euler(0, 0, 270);
                laserDirection = -Vector3.up;
                break;
        }
    }

    private void FixedUpdate()
    {
        UpdateLaser(false);
    }

    void UpdateLaser (bool warm)
    {
        if (currentPlacement != surfacePlacement)
        {
            currentPlacement = surfacePlacement;

            switch (currentPlacement)
            {
                case Directions.Up:
                    transform.rotation = Quaternion.Euler(0, 0, 180);
                    transform.Find("ShadowSprite").GetComponent<SpriteRenderer>().enabled = false;
                    // Upside-down mounting rounds y to a whole unit and adds 0.16; the other
                    // placements round y alone below, which is skipped at a z angle of 180.
                    transform.position = new Vector3(transform.position.x, Mathf.RoundToInt(transform.position.y) + 0.16f, transform.position.z);
                    break;
                case Directions.Right:
                    transform.rotation = Quaternion.Euler(0, 0, 90);
                    transform.Find("ShadowSprite").GetComponent<SpriteRenderer>().enabled = false;
                    break;
                case Directions.Left:
                    transform.rotation = Quaternion.Euler(0, 0, 270);
                    transform.Find("ShadowSprite").GetComponent<SpriteRenderer>().enabled = false;
                    break;
                case Directions.Down:
                    transform.rotation = Quaternion.Euler(0, 0, 0);
                    break;
            }

            if (transform.rotation.eulerAngles.z == 180)
            {
            }
            else
            {
                transform.position = new Vector3(transform.position.x, Mathf.RoundToInt(transform.position.y), transform.position.z);
            }

            LaserDirection();
        }

        if (currentDirection != direction)
        {
            currentDirection = direction;

            LaserDirection();
        }

        RaycastHit2D hit = Physics2D.Raycast(transform.position, laserDirection, 100f, interactiveLayers);
        if(hit.transform != null)
        {
            var main = beam.main;

            float currentDistance = hit.distance;

            // With laserLimiter 5.7 and a hit 3 units away, lifetime is about 0.53 s and the cap
            // is (int)(3000 / 5.7) = 526 particles.
            main.startLifetime = currentDistance / laserLimiter;

            main.maxParticles = (int)(currentDistance * 1000 / laserLimiter);

            if(hit.transform.CompareTag("Player"))
            {
                // When the hit object is on the Player layer, removing that layer lets later
                // raycasts pass through it instead of calling Dead again.
                interactiveLayers -= LayerMask.GetMask("Player");

                hit.transform.GetComponent<PlayerMovement>().Dead();
            }
        }
        else
        {
            var main = beam.main;

            // With nothing hit within 100 units, the beam is sized for 30 units: about 5.26 s and
            // 5263 particles at 5.7.
            float currentDistance = 30;

            main.startLifetime = currentDistance / laserLimiter;

            main.maxParticles = (int)(currentDistance * 1000 / laserLimiter);
        }

        if (warm)
        {
            // Only Start passes warm, restarting the beam with no leftover particles.
            beam.Stop();
            beam.Clear();
            beam.Play();
        }
    }
}
