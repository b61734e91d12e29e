/*
 * Item is a flat entry with a modification time and a child flag; Node has the same project fields
 * with its subtree nested in Children.
 */
using System;
using System.Collections.Generic;

namespace Doca
{
    internal record Item(string Name, string Path, bool IsProject, string[] Stacks, string Run, string Debug, bool RunOverridden, bool DebugOverridden, DateTime Modified, bool HasChildren);

    internal record Node(string Name, string Path, bool IsProject, string[] Stacks, string Run, string Debug, bool RunOverridden, bool DebugOverridden, List<Node> Children);
}
