/*
 * Tree node serialized to relationship.json: a name, config file names and child nodes.
 */
using System.Collections.Generic;

namespace Xmind2UnityConfigCore
{
    public class RelationShip
    {
        public string Name;
        public List<string> Path = new List<string>();
        public List<RelationShip> Children = new List<RelationShip>();
    }
}
