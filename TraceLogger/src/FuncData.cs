/*
 * Pairs a function name with an integer tab value; equality considers the name alone.
 */
namespace TraceLogger
{
    public class FuncData
    {
        public int tabValue;
        public string funcName;
        public FuncData(string name, int value)
        {
            this.funcName = name;
            this.tabValue = value;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }
            FuncData d = (FuncData)obj;
            // tabValue is ignored: same name, different tab values still compare equal.
            return this.funcName == d.funcName;
        }
    }
}
