namespace Nordetia.Repository.Models
{
    /// <summary>
    /// Where a face region came from; the values are stored, so don't renumber them.
    /// </summary>
    public enum FaceSource
    {
        Unspecified = 0, // Do not use unless there is a good reason not to specify
        ImportedFace = 1,
        ARFaceRecLib = 2,
        Manual = 3
    }
}
