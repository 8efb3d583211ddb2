/*
 * Camera post-process step that runs the OIT resolve shader over the rendered image. Each
 * OnRenderImage sets the global _BlendMode (0 normal, 1 additive), passes the width from RE_OIT,
 * and blits source to destination through a material created on first use. It can also sway the
 * camera sideways and toggle a _Flip property.
 */
using UnityEngine.Rendering;
using UnityEngine;

public class RE_OIT_Resolve : MonoBehaviour
{
    public RE_OIT OITComponent;
    public Shader OITResolve;
    public bool AdditiveBlending;
    Camera Cam;

    public bool Animate;

    Material ResolveMaterial;
    Material ClearComputeBufferMaterial;

    // Start is called before the first frame update
    void Start()
    {
        Cam = GetComponent<Camera>();
        if (!Cam)
        {
            return;
        }
        // Makes the camera render a depth texture.
        Cam.depthTextureMode = DepthTextureMode.Depth;
    }

    float InitialX = -1f;
    void Update()
    {
        if (Animate)
        {
            if (InitialX == -1f)
                InitialX = Cam.transform.position.x;
            Vector3 Pos = Cam.transform.position;
            // Sways x by ±1 unit around the starting position. At 2 rad/s the motion repeats about
            // every 3.14 seconds.
            Pos.x = InitialX + Mathf.Sin(Time.realtimeSinceStartup * 2f);
            Cam.transform.position = Pos;
        }
    }

    void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
        // Apply the simple blit shader to the final picture
        int mode = 0;
        if (AdditiveBlending)
            mode = 1;

        Shader.SetGlobalFloat("_BlendMode", mode);

        if (ResolveMaterial == null)
        {
            ResolveMaterial = new Material(OITResolve);
        }

        if (ResolveMaterial.HasProperty("_ScreenWidth"))
            ResolveMaterial.SetInt("_ScreenWidth", OITComponent.GetScreenWidth());

        Graphics.Blit(src, dest, ResolveMaterial);
    }

    public void FlipRendering(bool newState)
    {

        // The material is also created here so that flipping works before the first rendered
        // frame.
        if (ResolveMaterial == null)
        {
            ResolveMaterial = new Material(OITResolve);
        }

        if (ResolveMaterial.HasProperty("_Flip"))
            ResolveMaterial.SetFloat("_Flip", newState ? 1 : 0);

        Debug.Log("Flipping OIT...");
    }
}
