using UnityEngine;
using Leap;
using Leap.Unity;

// Script controls movement using Leap Motion hands.
public class LeapGrab : MonoBehaviour
{

    Leap.Hand left;
    Leap.Hand right;

    public LeapProvider provider;

    public bool canRotate = true;

    public Quaternion basePerspectiveRotation;
    private Quaternion baseRotation;
    private Quaternion baseLocalRotation;
    private Vector3 basePosition;

    private ModelManager manager;
    public bool absolute = false;

    public Transform masterTransform;
    public float timeout = 600f; // after this time, un-grab object

    public float timeSinceInteraction;
    private Quaternion rotBase;

    // Use this for initialization
    void Start()
    {
        timeSinceInteraction = 0;
        Transform t = this.transform;
        baseLocalRotation = t.localRotation;
        // This needs an object tagged LeapManager and one named ModelManager. If either is
        // missing, the Find call returns null and GetComponent throws.
        provider = GameObject.FindWithTag("LeapManager").GetComponent<LeapProvider>();
        manager = GameObject.Find("ModelManager").GetComponent<ModelManager>();

        rotBase = transform.rotation;
    }

    public void SetBaseTransforms()
    {
        // sets the rotation and position we use to retreat to when manipulation by user is over
        baseRotation = transform.rotation;
        basePosition = transform.position;
    }

    // Update is called once per frame
    void Update()
    {
        // Hands are cleared each frame so a hand that left tracking no longer counts. If two hands
        // share a chirality, the last one listed wins.
        left = right = null;

        // find the hands and assign to L/R independent of controller
        foreach (Leap.Hand hand in provider.CurrentFrame.Hands)
        {
            switch (Hands.GetChirality(hand))
            {
                case Chirality.Left:
                    this.left = hand;
                    break;
                case Chirality.Right:
                    this.right = hand;
                    break;
            }
        }

        if (left != null || right != null)
        {
            // if at least one of these isn't null, they should be interacting
            manager.ResetRotation();
        }


        // The right hand takes priority, and a grab strength above 0.7 counts as grabbing.
        if (right != null && right.GrabStrength > 0.7 && canRotate)
        {
            timeSinceInteraction = 0;
            // if you're interacting, set the rotation to the appropriate hand rotation
            adjustRotationSelf(right);

            framesNotGrabbed = 0;
            // also control position
            adjustPositionSelf(right);

        }
        else if (left != null && left.GrabStrength > 0.7 && canRotate)
        {
            timeSinceInteraction = 0;
            adjustRotationSelf(left);

            framesNotGrabbed = 0;
            // also control position
            adjustPositionSelf(left);
        }
        else
        {
            // This runs once on release. The parent rotation is folded into the local rotation and
            // the parent is reset, so the object keeps its world orientation.
            if (framesNotGrabbed == 0)
            {
                transform.localRotation = transform.parent.rotation * transform.localRotation;
                transform.parent.rotation = Quaternion.identity;
            }

            timeSinceInteraction += Time.deltaTime;

            framesNotGrabbed = 1;

            // timeout is in seconds, because deltaTime is accumulated. With the default, 600 s
            // without a grab restores the base pose.
            if (timeSinceInteraction > timeout)
            {
                Debug.Log("Interaction timeout");
                ResetTransform();
            }
        }
    }

    /// <summary>
    /// This starts at 1 so the first frame without a grab does not run the release step.
    /// </summary>
    int framesNotGrabbed = 1;

    public void ZeroTransform()
    {
        Transform t = this.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = baseLocalRotation;

        timeSinceInteraction = 0;
    }

    public void ResetTransform()
    {
        manager.ApplyBaseTransform(Quaternion.identity);

        Transform t = this.transform;
        t.position = basePosition;
        t.rotation = baseRotation;
        manager.ApplyTransform(Quaternion.identity);

        timeSinceInteraction = 0;

        manager.ResetRotation();
        rotBase = transform.rotation;

    }

    private void adjustRotationSelf(Leap.Hand hand)
    {
        manager.StashRotation();

        manager.lastRotType = ModelManager.RotationType.LeapMotion;

        Quaternion quat = hand.Rotation;
        if (absolute)
            transform.rotation = quat * Quaternion.LookRotation(Vector3.forward, Vector3.up);
        else
        {
            Debug.Log("rotating relatively, is " + framesNotGrabbed);
            // This is true only on the first grabbed frame, because Update sets framesNotGrabbed
            // to 0 after this call. rotBase then holds the hand pose at grab start.
            if (framesNotGrabbed != 0)
            {
                Debug.Log("setting rotBase...");
                rotBase = quat * Quaternion.LookRotation(Vector3.forward, Vector3.up);
            }
            // The parent turns by how far the hand has turned since the grab started.
            transform.parent.rotation = quat * Quaternion.Inverse(rotBase);
        }
    }

    private void adjustPositionSelf(Leap.Hand hand)
    {
        Vector3 handPos = hand.PalmPosition;

        if (absolute)
        {
            transform.position = handPos;
        }
        else
        {
            // this is relative and the child transform has its own position relative to the model.
            transform.localPosition = Vector3.zero; // zero out local position just in case
            // apply the delta change
            transform.parent.position = handPos;
        }
    }

    private Vector3 GetHandForward(Leap.Hand hand)
    {
        return -hand.PalmNormal;
    }

    private Vector3 GetHandDirection(Leap.Hand hand)
    {
        return hand.DistalAxis();
    }

    public void ResetTimeout()
    {
        timeSinceInteraction = 0;
    }
}
