/*
 * Encodes a texture as PNG once at start, then sends those bytes as an OSC blob to "/uOSC/blob"
 * every frame through the attached uOscClient.
 */
using UnityEngine;

namespace uOSC
{
[RequireComponent(typeof(uOscClient))]
public class ClientBlobTest : MonoBehaviour
{
    [SerializeField] Texture2D texture;
    byte[] byteTexture_;

    void Start()
    {
        byteTexture_ = texture.EncodeToPNG();
    }

    void Update()
    {
        GetComponent<uOscClient>().Send("/uOSC/blob", byteTexture_);
    }
}

}
