/*
 * Holds a list of DLL file names and builds one report line per found file. Owner recognises a few
 * files by name plus exact size, and Line puts that description inside the size parentheses.
 */
namespace QUADETIX.Core {
  public static class Interposers {
    public static readonly string[] KnownNames = {
      "dxgi.dll","d3d11.dll","d3d12.dll","winmm.dll","dbghelp.dll",
      "wininet.dll","winhttp.dll","dinput8.dll",
      "OptiScaler.dll","OptiScaler.asi","nvngx.dll","nvngx_dlss.dll","_nvngx.dll",
      "nvapi64.dll","ReShade64.dll","libxess.dll",
      "amd_fidelityfx_dx12.dll","amd_fidelityfx_vk.dll",
      "dlssg_to_fsr3_amd_is_better.dll","dlssg_to_fsr3.dll",
      "d3dcompiler_47_optiscaler.dll","WDL_XrLayer.dll"
    };
    /// <summary>
    /// Forward slashes become backslashes so the leaf is taken from either style, and a null name
    /// matches nothing. A listed name of any other size returns null.
    /// </summary>
    public static string Owner(string fileName, long size) {
      var path = (fileName ?? "").Replace('/', '\\');
      int i = path.LastIndexOf('\\');
      string n = (i < 0 ? path : path.Substring(i + 1)).ToLowerInvariant();
      switch (n) {
        case "dxgi.dll":
        case "d3d11.dll":
          if (size == 5487616L) return "ReShade, renamed into a proxy slot";
          break;
        case "dinput8.dll":
          if (size == 852480L) return "another overlay mod";
          break;
      }
      return null;
    }
    public static string Line(string dirLabel, string relativeName, long size) {
      string why = Owner(relativeName, size);
      // Example: label "Game", name "dinput8.dll", size 1000 gives "Game\dinput8.dll (1,000
      // bytes)", using the current culture's group separator.
      return $"{dirLabel}\\{relativeName} ({size:N0} bytes" + (why == null ? ")" : ", " + why + ")");
    }
  }
}
