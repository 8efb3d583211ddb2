/*
 * Owns the GPU buffers for order-independent transparency: a node buffer sized from the pixel
 * count times Layers, a per-pixel start buffer and a one-int counter. CreateOITBuffers allocates
 * and initializes them and attaches them to each loaded material that uses one of four named OIT
 * shaders. Start builds them once, and a screen size change rebuilds them. Each Update binds the
 * three buffers as random-write targets 1–3, resets the start and counter contents, and publishes
 * the screen size and Layers as global shader floats.
 */
using UnityEngine.Rendering;
using UnityEngine;
using Unity.VisualScripting;

public class RE_OIT : MonoBehaviour
{
    public ComputeBuffer OITBuffer; //buffer where we will store our linked-list of pixels ordered by depth
    public ComputeBuffer CountBuffer;
    public ComputeBuffer StartBuffer; //buffer containing the starting point in the OITBuffer for each pixel of the render
    //For zeroing
    int[] ZeroIndices;

    Vector4[] ZeroFloats;
    int[] Minus1Ints;
    int[] ZeroInts;

    int[] FetchInts = new int[500];

    int[] CountBufferData;
    bool HasErrors;
    int FramesDelay;
    int ScreenWidth = Screen.width;
    int ScreenHeight = Screen.height;
    /// <summary>
    /// Node budget per pixel. It is multiplied by the pixel count and truncated to size OITBuffer,
    /// and is also sent to shaders as _MaxLayers.
    /// </summary>
    [Range(0f, 20f)] public float Layers = 4f;
    /// <summary>
    /// Chooses the start-buffer layout: when true, four ints (16 bytes) per pixel cleared to 0;
    /// when false, one int per pixel cleared to -1.
    /// </summary>
    public bool UseNvidiaShaders = true;

    Vector4[] FloatData = new Vector4[500];

    /// <summary>
    /// Returns the Material that is set on the GameObject
    /// </summary>
    /// <param name="Obj"></param>
    /// <returns></returns>
    public static Material GetMaterial(GameObject Obj)
    {
        // A MeshRenderer takes precedence when both renderer kinds are present, and the result is
        // null when neither is present.
        MeshRenderer MR = Obj.GetComponent<MeshRenderer>();
        SkinnedMeshRenderer SMR = Obj.GetComponent<SkinnedMeshRenderer>();
        if (MR != null)
        {
            return MR.sharedMaterial;
        }
        else if (SMR != null)
        {
            return SMR.sharedMaterial;
        }
        return null;
    }

    /// <summary>
    /// Gets the Mesh on the object, or null if no mesh used
    /// </summary>
    /// <param name="Obj"></param>
    /// <returns></returns>
    public static Mesh GetMesh(GameObject Obj)
    {
        MeshFilter MF = Obj.GetComponent<MeshFilter>();
        SkinnedMeshRenderer SMR = Obj.GetComponent<SkinnedMeshRenderer>();
        // A MeshFilter wins over a SkinnedMeshRenderer. For the filter, Unity's mesh property
        // gives this object's own mesh instance rather than the shared asset.
        if (MF != null)
        {
            return MF.mesh;
        }
        else if (SMR != null)
        {
            return SMR.sharedMesh;
        }
        return null;
    }

    /// <summary>
    /// Sets the mesh on the object
    /// </summary>
    /// <param name="Obj"></param>
    public static void SetMesh(GameObject Obj, Mesh M)
    {
        MeshFilter MF = Obj.GetComponent<MeshFilter>();
        SkinnedMeshRenderer SMR = Obj.GetComponent<SkinnedMeshRenderer>();
        if (MF != null)
        {
            MF.mesh = M;
        }
        else if (SMR != null)
        {
            SMR.sharedMesh = M;
        }
    }

    public int GetScreenWidth() { return ScreenWidth; }
    public float GetLayers() { return Layers; }

    void CreateOITBuffers(int Width, int Height)
    {
        int iScreenSize = Width * Height;
        int stride = 32;
        // Example: at 1920×1080 with Layers 4 there are 2,073,600 pixels and 8,294,400 nodes of 32
        // bytes, about 265 MB. A fractional Layers value is truncated only after the multiply.
        int iSizeNeeded = (int)(iScreenSize * Layers);
        //Release old buffers
        if (OITBuffer != null)
            OITBuffer.Release();
        if (CountBuffer != null)
            CountBuffer.Release();
        if (StartBuffer != null)
            StartBuffer.Release();

        OITBuffer = new ComputeBuffer(iSizeNeeded, stride, ComputeBufferType.Default);

        int StartBufferStride = 4;
        if (UseNvidiaShaders)
            StartBufferStride = 16;

        StartBuffer = new ComputeBuffer(iScreenSize, StartBufferStride, ComputeBufferType.Default);
        // The clear arrays must hold as many ints as the start buffer holds, so the Nvidia layout
        // needs four per pixel for SetData to cover the whole buffer.
        int RealIntSize = iScreenSize;
        if (UseNvidiaShaders)
            RealIntSize *= 4;
        Minus1Ints = new int[RealIntSize];
        ZeroInts = new int[RealIntSize];
        for (int i = 0; i < RealIntSize; i++)
        {
            Minus1Ints[i] = -1;
            ZeroInts[i] = 0;
        }
        if (UseNvidiaShaders)
            StartBuffer.SetData(ZeroInts);
        else
            StartBuffer.SetData(Minus1Ints);

        ZeroFloats = new Vector4[iSizeNeeded * 2];
        ZeroIndices = new int[iScreenSize];

        CountBuffer = new ComputeBuffer(1, 4, ComputeBufferType.Default);
        CountBufferData = new int[1];
        CountBufferData[0] = 0;
        CountBuffer.SetData(CountBufferData);

        // Binding happens only here, so a material loaded after this call gets the buffers only at
        // the next rebuild.
        BindBuffersToMaterials();
    }

    void Start()
    {
        ScreenWidth = Screen.width;
        ScreenHeight = Screen.height;
        CreateOITBuffers(ScreenWidth, ScreenHeight);

        if (!SystemInfo.supportsComputeShaders)
        {
            HasErrors = true;
            Debug.LogError("ERROR! SystemInfo.supportsComputeShaders returned false for " + SystemInfo.graphicsDeviceType.ToString());
            return;
        }
    }

    void BindBuffersToMaterials()
    {

        Shader[] OITShaders = {
             Shader.Find("RE/DiffuseOIT") ,
             Shader.Find("RE/OIT_Resolve"),
             Shader.Find("RE/DiffuseOIT_Nvidia"),
             Shader.Find("RE/OIT_Resolve_Nvidia")
        };

        // FindObjectsOfTypeAll also returns materials of loaded assets outside the scene. Each
        // material is matched by shader reference.
        Material[] Mats = Resources.FindObjectsOfTypeAll<Material>();
        foreach (var mat in Mats)
        {
            for (int j = 0; j < OITShaders.Length; j++)
            {
                if (mat.shader == OITShaders[j])
                {
                    mat.SetBuffer("OITBuffer", OITBuffer);
                    mat.SetBuffer("StartBuffer", StartBuffer);
                    mat.SetBuffer("CountBuffer", CountBuffer);
                }
            }
        }
    }

    void Update()
    {
        if (HasErrors)
            return;

        // The slot numbers must match the registers the OIT shaders write to. Rebinding every
        // frame keeps the current buffer objects attached after a rebuild.
        Graphics.SetRandomWriteTarget(1, OITBuffer);
        Graphics.SetRandomWriteTarget(2, StartBuffer);
        Graphics.SetRandomWriteTarget(3, CountBuffer);

        FramesDelay++;
        // Last frame's lists are cleared before new fragments are written. CountBufferData stays
        // 0, so the counter restarts at zero as well.
        if (UseNvidiaShaders)
            StartBuffer.SetData(ZeroInts);
        else
            StartBuffer.SetData(Minus1Ints);
        CountBuffer.SetData(CountBufferData);

        // The new buffers are allocated and initialized at the new size by CreateOITBuffers
        // itself.
        if (Screen.width != ScreenWidth || Screen.height != ScreenHeight)
        {
            ScreenWidth = Screen.width;
            ScreenHeight = Screen.height;
            OnResolutionChange();
        }


        Shader.SetGlobalFloat("_ScreenWidth", ScreenWidth);
        Shader.SetGlobalFloat("_ScreenHeight", ScreenHeight);
        Shader.SetGlobalFloat("_MaxLayers", Layers);
    }

    bool ComputedMaxNeededLayers;
    int LayersNeeded;
    int[] StartBufferCPU;
    float[] OITBufferCPU;
    int[] OITBufferCPU_Int;

    public void OnResolutionChange() { CreateOITBuffers(ScreenWidth, ScreenHeight); }

    /// <summary>
    /// The fields are nulled after release so that a later CreateOITBuffers does not release the
    /// buffers again.
    /// </summary>
    void OnApplicationQuit()
    {
        OITBuffer.Release();
        CountBuffer.Release();
        StartBuffer.Release();
        OITBuffer = null;
        CountBuffer = null;
        StartBuffer = null;
    }
}
