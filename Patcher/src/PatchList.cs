namespace Patcher
{
    /// <summary>
    /// One entry of the patch list: a game file's path and its expected SHA-256.
    /// </summary>
    public class PatchList
    {
        public string FileName { get; set; }
        public string HashValue { get; set; }
    }
}
