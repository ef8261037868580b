using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VisualStudio;
using VSPropertyGenerator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VSPropertyGenerator.Tests {

    /// <summary>
    /// Each test runs the add-in's command on a document of the Visual Studio stand-in and drives the dialog
    /// while it is shown.
    /// </summary>
    public class ClassFormTests {
        private static readonly Dte dte = new Dte();
        /// <summary>
        /// Start runs OnConnection in UI-setup mode, which records on dte the command name that
        /// RunCommand later executes.
        /// </summary>
        private static readonly Connect connect = Program.Start(dte);

        /// <summary>
        /// Class C with fields _a and m_b and no properties, so _a is listed first, with accessors
        /// labelled A.
        /// </summary>
        private const string Fields = "namespace N {\n    class C {\n        int _a;\n        string m_b;\n    }\n}\n";

        /// <summary>
        /// Runs the command on the text, calls drive on the dialog once it is shown and answer on each message
        /// box shown over it, and returns the text after it.
        /// </summary>
        private static string Run(string text, Action<ClassForm> drive, Action<Form> answer = null) {
            Exception error = null;
            bool driven = false;
            EventHandler idle = (sender, e) => {
                // Takes the last visible form, so a message box shown over the dialog is handled
                // instead of the dialog itself.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                try {
                    // Idle fires again and again while the dialog stays open; driven makes drive
                    // run only once.
                    if (form is ClassForm && !driven) {
                        driven = true;
                        drive((ClassForm) form);
                    } else if (form != null && !(form is ClassForm)) {
                        // Any other visible form goes to answer, so in a test without one an
                        // unexpected message box ends as the recorded error.
                        answer(form);
                    }
                } catch (Exception ex) {
                    error = ex;
                    // Closing the form lets ShowDialog and RunCommand return, so the stored error
                    // can be rethrown below.
                    form.Close();
                }
            };
            Application.Idle += idle;
            try {
                text = Program.RunCommand(dte, connect, text);
            } finally {
                // Removed in finally so that this handler never fires during a later test.
                Application.Idle -= idle;
            }
            if (error != null) {
                throw error;
            }
            return text;
        }

        private static T Find<T>(Form form, string name) where T : Control {
            return (T) form.Controls[name];
        }

        private static TreeNode[] Nodes(ClassForm form) {
            return Find<TreeView>(form, "tree").Nodes.Cast<TreeNode>().ToArray();
        }

        private static string Describe(TreeNode node) {
            // Writes + or - for the check, then the text, then the children in brackets. For
            // example, a checked _a with both accessors gives "+_a[+get: A +set: A]".
            return (node.Checked ? "+" : "-") + node.Text + (node.Nodes.Count > 0 ? "[" + string.Join(" ", node.Nodes.Cast<TreeNode>().Select(Describe)) + "]" : "");
        }

        private static void Click(ClassForm form, string button) {
            Find<Button>(form, button).PerformClick();
        }

        /// <summary>Checks the named boxes (a field, or "field.get", "field.set"), unchecks the others, and generates.</summary>
        private static string Generate(string text, int createAt, params string[] boxes) {
            return Run(text, form => {
                Find<ComboBox>(form, "txtCreateAt").SelectedIndex = createAt;
                foreach (TreeNode field in Nodes(form)) {
                    field.Checked = boxes.Contains(field.Text);
                    // Setting field.Checked may already change the children through the form, so
                    // each accessor box is set after it. "_a.get" alone checks only the first
                    // child of _a.
                    field.Nodes[0].Checked = field.Checked || boxes.Contains(field.Text + ".get");
                    field.Nodes[1].Checked = field.Checked || boxes.Contains(field.Text + ".set");
                }
                Click(form, "cmdGenerate");
            });
        }

        /// <summary>
        /// Classes from every namespace are listed in order. An enum alone gives an empty list with
        /// no selection (-1).
        /// </summary>
        [Theory]
        [InlineData("namespace N {\n    class A { }\n    class B { }\n}\nnamespace M {\n    class C { }\n}\n", "A B C", 0)]
        [InlineData("namespace N {\n    enum E { }\n}\n", "", -1)]
        public void Open_ListsTheClassesOfTheNamespaces_FirstChosen(string text, string classes, int chosen) {
            string listed = null;
            int selected = -2;
            Run(text, form => {
                ComboBox list = Find<ComboBox>(form, "txtClasses");
                listed = string.Join(" ", list.Items.Cast<string>());
                selected = list.SelectedIndex;
                Click(form, "cmdCancel");
            });
            Assert.Equal(classes, listed);
            Assert.Equal(chosen, selected);
        }

        /// <summary>
        /// Fields sort as _x, m_y, name. An accessor box starts checked only if the property
        /// already has that accessor: X has both, Y only set, and Name does not exist.
        /// </summary>
        [Fact]
        public void Browse_ChoosingAClassShowsItsSortedFieldsCheckedByTheirProperties() {
            string shown = null;
            Run("namespace N {\n    class A { }\n    class B {\n        int name;\n        int _x;\n        int m_y;\n"
                + "        public int X { get { return 1; } set { } }\n        public int Y { set { } }\n    }\n}\n", form => {
                Find<ComboBox>(form, "txtClasses").SelectedIndex = 1;
                shown = string.Join(" ", Nodes(form).Select(Describe));
                Click(form, "cmdCancel");
            });
            Assert.Equal("+_x[+get: X +set: X] -m_y[-get: Y +set: Y] -name[-get: Name -set: Name]", shown);
        }

        /// <summary>
        /// As the cases show, a leading _ or m_ and a lowercase prefix before a capital are
        /// dropped, and the rest is capitalized: m_strName gives Name, m_b gives B.
        /// </summary>
        [Theory]
        [InlineData("_name", "Name")]
        [InlineData("m_name", "Name")]
        [InlineData("m_b", "B")]
        [InlineData("m_strName", "Name")]
        [InlineData("name", "Name")]
        public void Browse_PropertyNameRule(string field, string property) {
            string label = null;
            Run("namespace N {\n    class C {\n        int " + field + ";\n    }\n}\n", form => {
                label = Nodes(form)[0].Nodes[0].Text;
                Click(form, "cmdCancel");
            });
            Assert.Equal("get: " + property, label);
        }

        [Fact]
        public void CheckField_ChecksAndUnchecksItsGetAndSet() {
            string checkedOnce = null, uncheckedAgain = null;
            Run(Fields, form => {
                TreeNode field = Nodes(form)[0];
                field.Checked = true;
                checkedOnce = Describe(field);
                field.Checked = false;
                uncheckedAgain = Describe(field);
                Click(form, "cmdCancel");
            });
            Assert.Equal("+_a[+get: A +set: A]", checkedOnce);
            Assert.Equal("-_a[-get: A -set: A]", uncheckedAgain);
        }

        /// <summary>
        /// The text just before the new property shows the choice: 0 puts it at the class's end, 1
        /// at its start, and 2 to 4 right after _a, _b and X.
        /// </summary>
        [Theory]
        [InlineData(0, "void M() { }\n")]
        [InlineData(1, "class C {\n")]
        [InlineData(2, "int _a;\n")]
        [InlineData(3, "int _b;\n")]
        [InlineData(4, "public int X { get { return 1; } }\n")]
        public void Generate_AddsTheNewPropertyWhereChosen(int createAt, string before) {
            string text = Generate("namespace N {\n    class C {\n        int _a;\n        public int X { get { return 1; } }\n"
                + "        int _b;\n        void M() { }\n    }\n}\n", createAt, "_a");
            // Only _a is checked, so A gets a get returning this._a and a set assigning it, both
            // indented inside the class, while _b gets nothing.
            Assert.Contains(before + "        public int A {\n            get { return this._a; }\n            set { this._a = value; }\n        }\n", text);
            Assert.DoesNotContain("public int B", text);
        }

        /// <summary>
        /// The property already has one accessor and both boxes are checked, so the missing
        /// accessor is added inside the existing property.
        /// </summary>
        [Theory]
        [InlineData("public int A {\n            set { this._a = value; }\n        }")]
        [InlineData("public int A {\n            get { return this._a; }\n        }")]
        public void Complete_AddsTheCheckedAccessorToTheProperty(string property) {
            string text = Generate("namespace N {\n    class C {\n        int _a;\n        " + property + "\n    }\n}\n", 0, "_a.get", "_a.set");
            Assert.Contains("        public int A {\n            get { return this._a; }\n            set { this._a = value; }\n        }", text);
        }

        /// <summary>
        /// An unchecked accessor leaves an indented blank line behind. With no box checked, the
        /// whole property goes and one newline remains.
        /// </summary>
        [Theory]
        [InlineData("_a.set", "public int A {\n            \n            set { this._a = value; }\n        }\n")]
        [InlineData("_a.get", "public int A {\n            get { return this._a; }\n            \n        }\n")]
        [InlineData("", "\n")]
        public void Remove_TakesTheUncheckedAccessorsOrTheWholeProperty(string box, string left) {
            string text = Generate("namespace N {\n    class C {\n        int _a;\n        public int A {\n            get { return this._a; }\n"
                + "            set { this._a = value; }\n        }\n    }\n}\n", 0, box);
            Assert.Equal("namespace N {\n    class C {\n        int _a;\n        " + left + "    }\n}\n", text);
        }

        [Fact]
        public void Cancel_LeavesTheDocumentAsItWas() {
            string text = Run(Fields, form => {
                Nodes(form)[0].Checked = true;
                Click(form, "cmdCancel");
            });
            Assert.Equal(Fields, text);
        }

        /// <summary>
        /// Depends on the shared connect: the second dialog opens with the bounds and create-at
        /// choice left by the first, even though the first was cancelled.
        /// </summary>
        [Fact]
        public void Remember_TheNextDialogOpensWhereTheLastClosedWithItsChoice() {
            Rectangle bounds = new Rectangle(40, 30, 400, 450);
            Run(Fields, form => {
                form.Bounds = bounds;
                Find<ComboBox>(form, "txtCreateAt").SelectedIndex = 3;
                Click(form, "cmdCancel");
            });
            Rectangle reopened = Rectangle.Empty;
            int createAt = -1;
            Run(Fields, form => {
                reopened = form.Bounds;
                createAt = Find<ComboBox>(form, "txtCreateAt").SelectedIndex;
                Click(form, "cmdCancel");
            });
            Assert.Equal(bounds, reopened);
            Assert.Equal(3, createAt);
        }

        [Fact]
        public void Error_IsShownAndTheNextFieldIsStillWritten() {
            string message = null;
            // A is expression-bodied, so writing accessors for _a fails. The message box is
            // answered, and generation still goes on to _b.
            string text = Run("namespace N {\n    class C {\n        int _a;\n        int _b;\n        public int A => this._a;\n    }\n}\n", form => {
                foreach (TreeNode field in Nodes(form)) {
                    field.Checked = true;
                }
                Click(form, "cmdGenerate");
            }, box => {
                // The box's text is read by reflection from its non-public msgbox_text field.
                message = (string) box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Close();
            });
            Assert.StartsWith("Error creating get/set for: _a\n", message);
            Assert.Contains("public int B {", text);
        }
    }
}
