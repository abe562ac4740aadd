/*
 * Listens on the attached uOscServer and decodes the first value of each "/uOSC/blob" message as
 * an image into a texture shown on this object's renderer, matching what ClientBlobTest sends.
 */
using UnityEngine;

namespace uOSC
{
[RequireComponent(typeof(uOscServer))]
[RequireComponent(typeof(Renderer))]
public class ServerBlobTest : MonoBehaviour
{
    Texture2D texture_;

    void Start()
    {
        GetComponent<uOscServer>().onDataReceived.AddListener(OnDataReceived);

        // LoadImage resizes the texture to the received image, so 256 by 256 is only its initial
        // size.
        texture_ = new Texture2D(256, 256, TextureFormat.RGBA32, true);
        GetComponent<Renderer>().material.mainTexture = texture_;
    }

    void OnDataReceived(Message message)
    {
        if (message.address == "/uOSC/blob")
        {
            // Assumes the first value is a byte array; any other type makes this cast throw.
            var binary = (byte[])message.values[0];
            texture_.LoadImage(binary);
        }
    }
}

}
