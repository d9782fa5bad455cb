// Stand-in for the device's channel SDK (the native plug-in that knows which channel the package
// was built for). Asked for the channel, it answers on a later frame, as the device does, through
// SendMessage to the scene object named DownLoadSceneManager.
using System;
using UnityEngine;

public static class ChannelSdk
{
    // The package's channel: set by the host, as a package is built for one channel.
    public static string channel;

    public static void GetChannelID()
    {
        new GameObject("ChannelSdk").AddComponent<Answer>();
    }

    private class Answer : MonoBehaviour
    {
        private void Start()
        {
            GameObject receiver = GameObject.Find("DownLoadSceneManager");
            if (receiver == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(channel))
            {
                receiver.SendMessage("JCC_SdkInitFailed", "no channel");
            }
            else
            {
                receiver.SendMessage("JCC_SdkInitSucceed", "standalone|" + channel + "|" + Application.platform + "|" + Guid.NewGuid());
            }
        }
    }
}
