/*
 * Runs a dialog where the user picks a class from the active document and chooses, for each field,
 * whether a public property should have a getter and a setter; the source is then edited through
 * the EnvDTE code model to match. Setting ApplicationObject fills the class list, and selecting a
 * class makes LoadClass build a checkbox tree of fields tagged with ClassField objects. When the
 * form closes with OK, WriteCode compares that tree with what each property had at load time and
 * adds or deletes accessor text. Static fields carry window placement and the insertion choice
 * from one dialog to the next.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using EnvDTE;
using System.Runtime.InteropServices;

namespace VSPropertyGenerator {

    #region Class Form
    public class ClassForm : System.Windows.Forms.Form {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdGenerate;
        private System.Windows.Forms.TreeView tree;
        private System.Windows.Forms.ComboBox txtClasses;

        private _DTE applicationObject;
        /// <summary>
        /// Kept in the same order as txtClasses.Items, so a combo index also serves as an index
        /// into this list when a class is selected.
        /// </summary>
        private ArrayList classes;
        private CodeClass currentClass;
        /// <summary>
        /// Maps each field name of the current class to its CodeVariable. The properties table
        /// below does the same for CodeProperty, and LoadClass replaces both whenever a class is
        /// chosen.
        /// </summary>
        private Hashtable fields;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox txtCreateAt;
        private Hashtable properties;
        /// <summary>
        /// These statics outlive any one form, so the next dialog opened in the same process
        /// reopens at the last position, size and insertion choice. hasLast stays false until a
        /// dialog has closed.
        /// </summary>
        private static bool hasLast = false;
        private static int lastX;
        private static int lastY;
        private static int lastWidth;
        private static int lastHeight;
        private static int lastCreateAt;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public ClassForm() {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            classes = new ArrayList();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Events

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            
            // On first use only the insertion choice is set, to index 0 (end of class), so the
            // designer size and default placement are kept.
            if (hasLast) {
                this.Top = lastY;
                this.Left = lastX;
                this.Width = lastWidth;
                this.Height = lastHeight;
                this.txtCreateAt.SelectedIndex = lastCreateAt;
            } else {                
                this.txtCreateAt.SelectedIndex = 0;
            }
        }

        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.label1 = new System.Windows.Forms.Label();
            this.tree = new System.Windows.Forms.TreeView();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdGenerate = new System.Windows.Forms.Button();
            this.txtClasses = new System.Windows.Forms.ComboBox();
            this.txtCreateAt = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(4, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(72, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Class Name:";
            // 
            // tree
            // 
            this.tree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tree.CheckBoxes = true;
            this.tree.ImageIndex = -1;
            this.tree.Location = new System.Drawing.Point(4, 28);
            this.tree.Name = "tree";
            this.tree.SelectedImageIndex = -1;
            this.tree.Size = new System.Drawing.Size(304, 288);
            this.tree.TabIndex = 2;
            this.tree.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.tree_AfterCheck);
            // 
            // cmdCancel
            // 
            this.cmdCancel.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Location = new System.Drawing.Point(232, 348);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.TabIndex = 3;
            this.cmdCancel.Text = "Cancel";
            // 
            // cmdGenerate
            // 
            this.cmdGenerate.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.cmdGenerate.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.cmdGenerate.Location = new System.Drawing.Point(100, 348);
            this.cmdGenerate.Name = "cmdGenerate";
            this.cmdGenerate.Size = new System.Drawing.Size(120, 23);
            this.cmdGenerate.TabIndex = 4;
            this.cmdGenerate.Text = "Generate Properties";
            // 
            // txtClasses
            // 
            this.txtClasses.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right);
            this.txtClasses.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.txtClasses.Location = new System.Drawing.Point(76, 4);
            this.txtClasses.Name = "txtClasses";
            this.txtClasses.Size = new System.Drawing.Size(232, 21);
            this.txtClasses.TabIndex = 5;
            this.txtClasses.SelectedIndexChanged += new System.EventHandler(this.txtClasses_SelectedIndexChanged);
            // 
            // txtCreateAt
            // 
            this.txtCreateAt.Anchor = (System.Windows.Forms.AnchorStyles) (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.txtCreateAt.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.txtCreateAt.Items.AddRange(new object[] {
                                                             "End Of Class",
                                                             "Beginning Of Class",
                                                             "After Each Field",
                                                             "After Last Field",
                                                             "After Last Property"});
            this.txtCreateAt.Location = new System.Drawing.Point(136, 320);
            this.txtCreateAt.Name = "txtCreateAt";
            this.txtCreateAt.Size = new System.Drawing.Size(172, 21);
            this.txtCreateAt.TabIndex = 7;

            // 
            // label2
            // 
            this.label2.Anchor = (System.Windows.Forms.AnchorStyles) (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.label2.Location = new System.Drawing.Point(8, 324);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(128, 23);
            this.label2.TabIndex = 6;
            this.label2.Text = "Create New Property At:";
            // 
            // ClassForm
            // 
            this.AcceptButton = this.cmdGenerate;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(312, 382);
            this.Controls.Add(this.txtCreateAt);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtClasses);
            this.Controls.Add(this.cmdGenerate);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.tree);
            this.Controls.Add(this.label1);
            this.Name = "ClassForm";
            this.Text = "Generate Properties:";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ClassForm_Closing);
            this.ResumeLayout(false);
        }
        #endregion

        #region Events

        /// <summary>
        /// Only top-level field nodes push their state down, so checking a field checks both its
        /// get and set nodes. Setting a child raises AfterCheck again, but the child has a parent,
        /// so the recursion stops there. Checking a child never updates its parent.
        /// </summary>
        private void tree_AfterCheck(object sender, TreeViewEventArgs e) {
            if (e.Node.Parent == null) {
                foreach (TreeNode child in e.Node.Nodes) {
                    child.Checked = e.Node.Checked;
                }
            }
        }

        #endregion

        #region Accessors

        /// <summary>
        /// Setting this is what fills the class combo, so it has to be assigned before the dialog
        /// is shown. LoadClasses reads the active document's file code model.
        /// </summary>
        public _DTE ApplicationObject {
            get { return applicationObject; }
            set {
                this.applicationObject = value;
                LoadClasses();
            }
        }
        #endregion

        /// <summary>
        /// Lists only classes declared directly inside top-level namespaces. Classes at file scope,
        /// nested classes and classes in nested namespaces are not offered.
        /// </summary>
        private void LoadClasses() {
            this.txtClasses.Items.Clear();
            CodeElements elements = applicationObject.ActiveDocument.ProjectItem.FileCodeModel.CodeElements;
            for (IEnumerator en = elements.GetEnumerator(); en.MoveNext(); ) {
                CodeElement element = (CodeElement) en.Current;
                if (element.Kind == vsCMElement.vsCMElementNamespace) {
                    CodeNamespace ns = (CodeNamespace) element;
                    CodeElements nselements = ns.Members;
                    for (IEnumerator nsen = nselements.GetEnumerator(); nsen.MoveNext(); ) {
                        CodeElement nselement = (CodeElement) nsen.Current;
                        if (nselement.Kind == vsCMElement.vsCMElementClass) {
                            CodeClass clazz = (CodeClass) nselement;
                            classes.Add(clazz);        
                            this.txtClasses.Items.Add(clazz.Name);
                        }
                    }
                }
            }

            // Selecting index 0 raises SelectedIndexChanged, which loads the first class into the
            // tree. With no classes the tree stays empty.
            if (txtClasses.Items.Count > 0) {
                this.txtClasses.SelectedIndex = 0;
            }
        }

        private void txtClasses_SelectedIndexChanged(object sender, EventArgs e) {
            LoadClass((CodeClass) classes[txtClasses.SelectedIndex]);
        }

        /// <summary>
        /// Rebuilds the tree for one class. Members are split into name-keyed field and property
        /// tables, then each field gets a node whose get/set children start checked if a property
        /// named after the field already has that accessor.
        /// </summary>
        private void LoadClass(EnvDTE.CodeClass mclass) {

            this.currentClass = mclass;

            this.tree.Nodes.Clear();
            fields = new Hashtable();
            properties = new Hashtable();

            // populate local arrays
            foreach (CodeElement element in mclass.Members) {
                vsCMElement type = element.Kind;
                // Hashtable.Add throws ArgumentException on a repeated key, so each property name
                // and field name is expected to appear once in the class.
                if (type == vsCMElement.vsCMElementProperty) {
                    CodeProperty property = (CodeProperty) element;
                    properties.Add(property.Name, property);
                } else if (type == vsCMElement.vsCMElementVariable) {
                    CodeVariable field = (CodeVariable) element;
                    fields.Add(field.Name, field);
                }
            }

            // Sorted by name, so both the tree and the order in which WriteCode generates
            // properties follow alphabetical field order rather than declaration order.
            ArrayList fieldnames = new ArrayList(fields.Keys);
            fieldnames.Sort();
            foreach (string fieldname in fieldnames) {
                TreeNode fieldnode = new TreeNode(fieldname);
                ClassField classField = new ClassField(fieldname);
                classField.Field = (CodeVariable) fields[fieldname];
                // The match is by derived name only: field "_count" pairs with an existing
                // property "Count", whatever that property's body does.
                string propertyName = classField.PropertyName;
                TreeNode getnode = new TreeNode("get: " + propertyName);
                TreeNode setnode = new TreeNode("set: " + propertyName);
                // These tags let WriteCode tell the accessor nodes apart without parsing their
                // text.
                getnode.Tag = "GET";
                setnode.Tag = "SET";

                fieldnode.Tag = classField;
                if (properties.ContainsKey(propertyName)) {
                    CodeProperty property = (CodeProperty) properties[propertyName];
                    classField.Property = property;
                    // A COMException while reading an accessor counts as that accessor being
                    // absent: the node stays unchecked and the flag stays false.
                    try {
                        if (property.Getter != null) {
                            getnode.Checked = true;
                            classField.HasGetter = true;
                        }
                    } catch (COMException) {
                        /* nothing to do */
                    }
                    try {
                        if (property.Setter != null) {
                            setnode.Checked = true;
                            classField.HasSetter = true;
                        }
                    } catch (COMException) {
                        /* nothing to do */
                    }
                }

                // The field node starts checked only when both accessors already exist.
                fieldnode.Checked = (getnode.Checked && setnode.Checked);
                fieldnode.Nodes.Add(getnode);
                fieldnode.Nodes.Add(setnode);
                tree.Nodes.Add(fieldnode);
                tree.ExpandAll();
            }
        }

        /// <summary>
        /// Placement and insertion choice are saved on every close, including Cancel, before any
        /// code is written.
        /// </summary>
        private void ClassForm_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            hasLast = true;
            lastX = this.Left;
            lastY = this.Top;
            lastWidth = this.Width;
            lastHeight = this.Height;
            lastCreateAt = this.txtCreateAt.SelectedIndex;

            // Runs while the form is still open, so the tree and its ClassField tags are intact.
            // The OK result comes from cmdGenerate's DialogResult.
            if (this.DialogResult == DialogResult.OK) {
                WriteCode();
            } 
        }

        /// <summary>
        /// Returns the last variable in member order, or null when the class has no fields.
        /// FindLastProperty below works the same way for properties.
        /// </summary>
        private CodeElement FindLastField(CodeClass clazz) {
            CodeElement last = null;
            foreach (CodeElement element in clazz.Members) {
                vsCMElement type = element.Kind;
                if (type == vsCMElement.vsCMElementVariable) {
                    last = element;
                }
            }
            return last;
        }

        private CodeElement FindLastProperty(CodeClass clazz) {
            CodeElement last = null;
            foreach (CodeElement element in clazz.Members) {
                vsCMElement type = element.Kind;
                if (type == vsCMElement.vsCMElementProperty) {
                    last = element;
                }
            }
            return last;
        }


        /// <summary>
        /// For each field node, turns the difference between the checkboxes and the accessors
        /// recorded at load time into additions and removals. An error on one field is reported in
        /// a message box, and the loop moves on to the next field.
        /// </summary>
        private void WriteCode() {
            CodeClass clazz = currentClass;

            foreach (TreeNode node in tree.Nodes) {
                // Both default to true, but every field node built by LoadClass has a GET child
                // and a SET child, so both values are overwritten.
                bool getter = true, setter = true;
                foreach (TreeNode child in node.Nodes) {
                    if ((string)child.Tag == "GET") {
                        getter = child.Checked;
                    } else if ((string)child.Tag == "SET") {
                        setter = child.Checked;
                    }
                }

                ClassField field = (ClassField) node.Tag;

                // An accessor is added only if it was absent and is now checked, and removed only
                // if it was present and is now unchecked. For example, a property that had only a
                // getter, with set now checked and get unchecked, gives addSetter and removeGetter
                // true and the other two false.
                bool addGetter = field.HasGetter ? false : getter;
                bool addSetter = field.HasSetter ? false : setter;
                bool removeGetter = (field.HasGetter && !getter);
                bool removeSetter = (field.HasSetter && !setter);

                if (addGetter || addSetter) {
                    try {
                        if (field.Property == null) {
                            // The case index follows the order of the txtCreateAt items. In case 4
                            // the last property is searched again for each field, so a property
                            // generated for an earlier field can become the anchor for the next
                            // one.
                            switch (txtCreateAt.SelectedIndex) {
                                case 0: //End of class
                                    field.Property = clazz.AddProperty((addGetter) ? field.PropertyName : null, (addSetter) ? field.PropertyName : null, field.Field.Type, -1, vsCMAccess.vsCMAccessPublic, null);
                                    break;
                                case 1: //Beginning of class
                                    field.Property = clazz.AddProperty((addGetter) ? field.PropertyName : null, (addSetter) ? field.PropertyName : null, field.Field.Type, 0, vsCMAccess.vsCMAccessPublic, null);
                                    break;
                                case 2: //after field
                                    field.Property = clazz.AddProperty((addGetter) ? field.PropertyName : null, (addSetter) ? field.PropertyName : null, field.Field.Type, field.Field, vsCMAccess.vsCMAccessPublic, null);
                                    break;
                                case 3: //after last field
                                    field.Property = clazz.AddProperty((addGetter) ? field.PropertyName : null, (addSetter) ? field.PropertyName : null, field.Field.Type, FindLastField(clazz), vsCMAccess.vsCMAccessPublic, null);
                                    break;
                                case 4: // after last property
                                    field.Property = clazz.AddProperty((addGetter) ? field.PropertyName : null, (addSetter) ? field.PropertyName : null, field.Field.Type, FindLastProperty(clazz), vsCMAccess.vsCMAccessPublic, null);
                                    break;
                            }
                            CodeProperty property = field.Property;
                            if (addGetter) {
                                // The generated accessor body is deleted from its start point to
                                // its end point and replaced by a single-line getter that returns
                                // this.<field>. The setter below is replaced the same way with one
                                // that assigns value to the field.
                                EditPoint getstart = property.Getter.StartPoint.CreateEditPoint();
                                EditPoint getend = property.Getter.EndPoint.CreateEditPoint();
                                getstart.Delete(getend);
                                getstart.Insert("get { return this." + field.Name + "; }");
                            }
                            if (addSetter) {
                                EditPoint setstart = property.Setter.StartPoint.CreateEditPoint();
                                EditPoint setend = property.Setter.EndPoint.CreateEditPoint();
                                setstart.Delete(setend);
                                setstart.Insert("set { this." + field.Name + " = value; }");
                            }
                        } else {
                            // The property already exists but lacks an accessor: the new accessor
                            // text is inserted next to the existing accessor, then the whole
                            // property is run through SmartFormat so the inserted line is indented
                            // to match.
                            CodeProperty property = field.Property;
                            if (addGetter) {
                                // The getter text goes at the start of the setter and ends with a
                                // newline, which pushes the setter onto its own line.
                                EditPoint insert = property.Setter.StartPoint.CreateEditPoint();
                                insert.Insert("get { return this." + field.Name + "; }\n");
                                EditPoint format_start = property.StartPoint.CreateEditPoint();
                                EditPoint format_end = property.EndPoint.CreateEditPoint();
                                format_start.SmartFormat(format_end);
                            }
                            if (addSetter) {
                                // The setter text goes at the end of the getter and starts with a
                                // newline.
                                EditPoint insert = property.Getter.EndPoint.CreateEditPoint();
                                insert.Insert("\nset { this." + field.Name + " = value; }");
                                EditPoint format_start = property.StartPoint.CreateEditPoint();
                                EditPoint format_end = property.EndPoint.CreateEditPoint();
                                format_start.SmartFormat(format_end);
                            }
                        }
                    } catch (Exception ex) {
                        MessageBox.Show("Error creating get/set for: " + field.Name + "\n" + ex.Message);
                    }
                }
                if (removeGetter || removeSetter) {
                    // HasGetter and HasSetter are only set when a matching property was found at
                    // load time, so a removal always has a property to act on.
                    if (field.Property != null) {
                        try {
                            CodeProperty property = field.Property;
                            // With both accessors unchecked, the whole property is deleted from
                            // its start point to its end point rather than just its accessors.
                            if (removeGetter && removeSetter) {
                                EditPoint start = property.StartPoint.CreateEditPoint();
                                EditPoint end = property.EndPoint.CreateEditPoint();
                                start.Delete(end);
                            } else if (removeGetter) {
                                EditPoint getstart = property.Getter.StartPoint.CreateEditPoint();
                                EditPoint getend = property.Getter.EndPoint.CreateEditPoint();
                                getstart.Delete(getend);
                            } else if (removeSetter) {
                                EditPoint setstart = property.Setter.StartPoint.CreateEditPoint();
                                EditPoint setend = property.Setter.EndPoint.CreateEditPoint();
                                setstart.Delete(setend);
                            }
                        } catch (Exception ex) {
                            MessageBox.Show("Error removing get/set for: " + field.Name + "\n" + ex.Message);
                        }
                    }
                }
            }
        }        
    }
    #endregion
}
