/// <summary>
/// What every source of editor code annotations is (IAnnotationProvider2 adds the annotations of
/// a file and their refresh); the files name no member of it.
/// </summary>
public interface IAnnotationBase
{
}
