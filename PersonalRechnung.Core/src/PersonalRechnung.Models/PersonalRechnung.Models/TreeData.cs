/*
 * A tree node with a name, a list of children and an untyped payload.
 */
using System.Collections.Generic;

namespace PersonalRechnung.Models
{
    public class TreeNode
    {
        public string Name { get; set; } = string.Empty;
        public List<TreeNode> Children { get; set; } = new List<TreeNode>();
        public object? Data { get; set; }
    }
}
