// Stand-in for the game's logic assembly (entry Alriza_logicScript of logic_script_dll.unity3d):
// only Game.LoadAssetsSync, which the download scene attaches. It opens the platform manifest and
// then tells the scene that the manifest is loaded. The game's real loader does much more.
using UnityEngine;

namespace Game {
    public class LoadAssetsSync : MonoBehaviour {

        private void Start() {
            string platform = AssetFiles.GetPlatformName();
            AssetBundle manifest = AssetBundle.CreateFromFile(AssetFiles.root_dir + "/asset_bundle_compressed/AssetBundles/" + platform + "/" + platform);
            if (manifest != null) {
                UrlDefine.IsManifestFileLoaded = true;
            }
        }
    }
}
