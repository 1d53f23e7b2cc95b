/*
 * A ScriptableObject holding a version number and four byte arrays.
 */
namespace Module
{
    public class Version : UnityEngine.ScriptableObject
    {
        public uint version;
        public byte[] bundlelist;
        public byte[] filelist;
        public byte[] uilist;
        public byte[] runtime;
    }
}
