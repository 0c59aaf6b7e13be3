using MelonLoader;

// The loader finds the mod's MelonMod type through this assembly attribute.
[assembly: MelonInfo(typeof(XenoCrawler.Main), XenoCrawler.Main.ModName, XenoCrawler.Main.ModVersion, "XenoCrawler Authors")]
