/*
 * Tree node contract with a settable parent link and a settable children collection.
 */
namespace ZalviRen.Utils.Collections
{
    public interface ITreeNode
    {
        ITreeNode Parent {get;set;}
        NodeCollection Children {get;set;}
    }
}
