/*
 * Pairs a function name with an optional list view row, with equality and hashing by name alone,
 * so two maps with one name count as duplicates in hash-based collections.
 */
using DotNetLib.Windows.Forms;
using EnvDTE;

namespace Instrumentor.UI
{
    public class FunctionMap
    {
        public string funcName;
        public ContainerListViewItem item;
        public FunctionMap(string name) {
            funcName = name;
            item = null;
        }
        public FunctionMap(string name, ContainerListViewItem value)
        {
            funcName = name;
            item = value;
        }
        public override int GetHashCode() {
            return this.funcName.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            // An exact type match is required, so a subclass instance never equals a base one.
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            FunctionMap other = (FunctionMap)obj;
            return (this.funcName == other.funcName);
        }
    }
}
