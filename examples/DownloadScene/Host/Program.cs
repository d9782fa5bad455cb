// The download scene's host: it does the engine's part (builds the scene, runs the player loop) and
// the player's (answers the notify panel, clicks the buttons), on the engine stand-in of stubs/.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Game;
using UnityEngine;

namespace DownloadSceneHost
{
    public static class Program
    {
        // The scene as the editor lays it out: the manager with every public field filled, and the
        // object that the game's logic attaches its loader to.
        public static DownLoadSceneManager BuildScene()
        {
            // Created active and tagged, so FindGameObjectWithTag("AssetBundleManager") finds it;
            // it carries no component.
            new GameObject("AssetBundleManager").tag = "AssetBundleManager";
            // ChannelSdk finds its receiver by this exact name and sends JCC_SdkInitSucceed or
            // JCC_SdkInitFailed to it.
            DownLoadSceneManager scene = new GameObject("DownLoadSceneManager").AddComponent<DownLoadSceneManager>();
            scene.m_TextList = new GameObject("TextList").AddComponent<UITextList>();
            scene.m_TextNotifyLabel = new GameObject("TextNotifyLabel").AddComponent<UILabel>();
            scene.m_Progress = new GameObject("Progress").AddComponent<UI2DSprite>();
            scene.m_ChatList = new GameObject("ChatList").AddComponent<UIWidget>();
            // The chat list starts hidden and the single notify shown; Click prints both states
            // after the chat and single commands.
            scene.m_ChatList.gameObject.SetActive(false);
            scene.m_NotifySingle = new GameObject("NotifySingle").AddComponent<UIWidget>();
            // Hidden objects are inactive, so GameObject.Find and FindGameObjectWithTag skip them
            // until the scene activates them.
            scene.m_Logos = new GameObject[] { Hidden("Logo1"), Hidden("Logo2") };
            scene.m_Effects = new GameObject[] { Hidden("Effect1"), Hidden("Effect2") };
            scene.m_Panenl = Hidden("Panel");
            scene.m_SplashContainer = new GameObject("SplashContainer");
            scene.m_SplashBack = new GameObject("SplashBack");
            scene.m_splash = new GameObject("Splash").AddComponent<UI2DSprite>();
            scene.m_notifyPanel = Hidden("NotifyPanel");
            scene.m_notifyTextLabel = new GameObject("NotifyTextLabel").AddComponent<UILabel>();
            return scene;
        }

        private static GameObject Hidden(string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        public static int Main(string[] args)
        {
            // Options are read in pairs: an unknown flag is skipped together with its value, and a
            // lone last argument is ignored. Without --channel, ChannelSdk answers
            // JCC_SdkInitFailed.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--streaming-assets": Application.streamingAssetsPath = System.IO.Path.GetFullPath(args[i + 1]); break;
                    case "--persistent": Application.persistentDataPath = System.IO.Path.GetFullPath(args[i + 1]); break;
                    case "--version": Application.version = args[i + 1]; break;
                    case "--channel": ChannelSdk.channel = args[i + 1]; break;
                }
            }
            if (Application.streamingAssetsPath == null || Application.persistentDataPath == null || Application.version == null)
            {
                Console.WriteLine("usage: DownloadSceneHost --streaming-assets DIR --persistent DIR --version 1.0.0 [--channel NAME]");
                return 1;
            }

            // Lines typed by the player, one a frame; ok and cancel wait in the queue for a panel.
            ConcurrentQueue<string> input = new ConcurrentQueue<string>();
            bool inputEnded = false;
            // Console.ReadLine blocks, so stdin is read on its own thread while frames keep
            // running; IsBackground lets the process exit while it still waits, and inputEnded
            // turns true once stdin closes.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    input.Enqueue(line.Trim());
                }
                inputEnded = true;
            }) { IsBackground = true }.Start();

            DownLoadSceneManager scene = BuildScene();
            int shownLines = 0;
            string shownLabel = "";
            bool asking = false;
            Stopwatch clock = Stopwatch.StartNew();
            float last = 0;
            // deltaTime is the time since the previous RunFrame returned, so it includes the
            // printing and the 10 ms sleep; the loop ends when RunFrame returns false after a
            // level load or Application.Quit.
            while (PlayerLoop.RunFrame((float)clock.Elapsed.TotalSeconds - last))
            {
                last = (float)clock.Elapsed.TotalSeconds;
                // lines only grows, so shownLines counts what has been printed and each new line
                // prints once; text later appended to a printed line is not printed again.
                for (; shownLines < scene.m_TextList.lines.Count; shownLines++)
                {
                    Console.WriteLine("| " + scene.m_TextList.lines[shownLines]);
                }
                // Trailing dots are trimmed before comparing, so e.g. "Checking." and
                // "Checking..." count as one label and print once.
                if (shownLabel != scene.m_TextNotifyLabel.text.TrimEnd('.'))
                {
                    shownLabel = scene.m_TextNotifyLabel.text.TrimEnd('.');
                    Console.WriteLine("notify: " + shownLabel);
                }
                // Prints the panel's text only when the panel turns on; asking holds the last
                // state seen.
                if (scene.m_notifyPanel.activeSelf != asking)
                {
                    asking = scene.m_notifyPanel.activeSelf;
                    if (asking)
                    {
                        Console.WriteLine("panel: " + scene.m_notifyTextLabel.text);
                        Console.WriteLine("answer ok or cancel");
                    }
                }
                string command;
                // One command a frame. ok and cancel stay at the queue's head until a panel asks,
                // blocking the commands behind them, while other commands are taken at once. E.g.
                // typing ok then chat before any panel shows leaves both waiting.
                if (input.TryPeek(out command) && (asking || (command != "ok" && command != "cancel")))
                {
                    input.TryDequeue(out command);
                    Click(scene, command);
                }
                else if (asking && inputEnded)
                {
                    Console.WriteLine("no more input: cancel");
                    scene.NotifyPanelCancelButtonCallback();
                }
                Thread.Sleep(10);
            }
            Console.WriteLine(Application.quitCalled ? "Application.Quit was called" : "level loaded: " + Application.loadedLevelName);
            return 0;
        }

        private static void Click(DownLoadSceneManager scene, string command)
        {
            if (command == "ok")
            {
                scene.NotifyPanelOkButtonCallback();
            }
            else if (command == "cancel")
            {
                scene.NotifyPanelCancelButtonCallback();
            }
            else if (command == "recopy")
            {
                scene.OnCheckReCopyAndUpdateAllABClicked();
            }
            else if (command == "chat")
            {
                scene.OnChatListTriangleClicked();
            }
            else if (command == "single")
            {
                scene.OnSingleTriangleClicked();
            }
            else if (command.Length > 0)
            {
                Console.WriteLine("commands: ok, cancel, recopy, chat, single");
            }
            if (command == "chat" || command == "single")
            {
                Console.WriteLine("chat list shown: " + scene.m_ChatList.gameObject.activeSelf + ", single notify shown: " + scene.m_NotifySingle.gameObject.activeSelf);
            }
        }
    }
}
