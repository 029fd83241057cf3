/*
 * Named node of a path tree, serialized as name, path and children. Properties are get-only and
 * set once by a constructor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace OBMENEX.LX_Manager.Models
{
    internal class TreeElement
    {
        #region Properties
        [JsonProperty(PropertyName = "name")]
        internal string Name
        {
            get;
        }

        [JsonProperty(PropertyName = "path")]
        internal string Path
        {
            get;
        }

        [JsonProperty(PropertyName = "children")]
        internal List<TreeElement> Children
        {
            get;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Leaf form: Children stays null rather than an empty list, so readers must allow for
        /// null.
        /// </summary>
        internal TreeElement(string name, string path)
        {
            Name = name;
            Path = path;
        }

        internal TreeElement(string name, List<TreeElement> children, string path)
        {
            Name = name;
            Children = children;
            Path = path;
        }
        #endregion
    }
}
