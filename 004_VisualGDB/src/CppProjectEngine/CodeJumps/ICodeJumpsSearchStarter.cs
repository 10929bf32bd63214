/*
 * Offers the planes a code-jump search can run on, including an initial and a quick-info plane. It
 * starts a search on a chosen plane and toggles solution-wide scope.
 */
namespace CppProjectEngine.CodeJumps
{
    public interface ICodeJumpsSearchStarter
    {
        ICodeJumpPlane InitialPlane { get; }
        ICodeJumpPlane QuickInfoPlane { get; }
        ICodeJumpPlane[] AvailablePlanes { get; }
        ICodeJumpsSearchOperation StartSearch(ICodeJumpPlane plane);
        void GoToCodeExplorer();
        bool SearchEntireSolution { get; set; }
    }
}
