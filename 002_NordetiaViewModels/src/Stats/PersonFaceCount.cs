namespace Nordetia.ViewModels.Stats
{
    public class PersonFaceCount
    {
        public string Name { get; set; }
        public int FaceCount { get; set; }
    }
}
