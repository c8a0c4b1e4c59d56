/*
 * Plain data classes that describe what the connector offers: operations and dataset types, each
 * with parameters whose name, label, default, options and the flags optional and optionText
 * (compared with "true") drive the generated input controls.
 */
using System.Collections.Generic;

namespace JalviTo
{
    public class Capabilities
    {
        public string version { get; set; }
        public List<Operation> operations { get; set; }
        public List<Dataset> dataSources { get; set; }
    }

    public class Operation
    {
        public string name { get; set; }
        public List<Parameter> parameters { get; set; }
    }

    public class Parameter
    {
        public string name { get; set; }
        public string optional { get; set; }
        public string optionText { get; set; }
        public string type { get; set; }
        public string label { get; set; }
        /// <summary>
        /// The @ prefix lets the keyword default serve as the property name.
        /// </summary>
        public string @default { get; set; }
        public Dictionary<string, string> options { get; set; }
    }

    public class Dataset
    {
        public string name { get; set; }
        public string label { get; set; }
        public List<Parameter> parameters { get; set; }
    }

}
