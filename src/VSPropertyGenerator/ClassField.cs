/*
 * Holds one field shown in the property dialog: its name, the property name derived from it, the
 * code-model field and any matching property, and whether that property already had a getter and a
 * setter when the class was loaded. The dialog fills these in while it builds its tree, then
 * compares them with the checkboxes when it writes code.
 */
using System;
using System.Windows.Forms;
using EnvDTE;

namespace VSPropertyGenerator {
    public class ClassField {

        // fields
        private string name;
        private string propertyName;
        private CodeVariable field;
        private CodeProperty property;
        private bool hasSetter;
        private bool hasGetter;

        public ClassField(string name) {
            this.name = name;
            this.propertyName = getPropertyName(name);
            this.hasGetter = false;
            this.hasSetter = false;
        }

        #region Accessors

        public string PropertyName {
            get { return propertyName; }
        }

        public string Name {
            get { return name; }
        }

        public CodeVariable Field {
            get { return field; }
            set { field = value; }
        }

        public CodeProperty Property {
            get { return property; }
            set { property = value; }
        }

        public bool HasSetter {
            get { return hasSetter; }
            set { hasSetter = value; }
        }

        public bool HasGetter {
            get { return hasGetter; }
            set { hasGetter = value; }
        }

        #endregion

        /// <summary>
        /// Strips a leading underscore, or a one-character prefix followed by an underscore, then
        /// capitalises the first remaining letter. For example, "_count" gives "Count" and
        /// "m_value" gives "Value", while "m_myValue" skips ahead to the first capital after the
        /// prefix and gives "Value".
        /// </summary>
        private static string getPropertyName(string fieldname) {
            int start = 0;
            if (fieldname[0] == '_') {
                start = 1;
            } else if (fieldname.Length > 2 && fieldname[1] == '_') {
                start = 2;
                for (int i = 2; i < fieldname.Length; i++) {
                    if (Char.IsUpper(fieldname[i])) {
                        start = i;
                        break;
                    }
                }
            }
            return Char.ToUpper(fieldname[start]) + fieldname.Substring(start + 1);
        }

    }

}
