/*
 * Pairs a client version string with the expected SHA-256 of its executable, written in uppercase
 * hex. Two fixed builds are exposed as static instances for the verifier to compare against.
 */
namespace Conquer.Launcher;

public sealed record ClientBuild(string Version, string ExecutableSha256)
{
  public static ClientBuild Conquer5017 { get; } = new(
    Version: "5017",
    ExecutableSha256: "4F35216420C9D833E4B87435715FD84DB194564004EFD152E7B57CD9F5EEDCD3");
  public static ClientBuild Conquer5065 { get; } = new(
    Version: "5065",
    ExecutableSha256: "97CCC3276D46D46BB91AD62E758D1FB622C036F6224EED5EA7C121A80E550A89");
}
