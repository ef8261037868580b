// A stand-in for Visual Studio: the part of its automation model that the add-in calls, over the text
// of one C# document. The code model is read from the current text with Roslyn at each call, so it is live
// as in Visual Studio: after an edit, every element answers for the new text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace VisualStudio {

    /// <summary>
    /// Hands out an automation interface that forwards each call by name to a plain object.
    /// </summary>
    public class Proxy : DispatchProxy {
        private object target;

        public static T Make<T>(object target) {
            T proxy = Create<T, Proxy>();
            ((Proxy) (object) proxy).target = target;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args) {
            MethodInfo own = target.GetType().GetMethod(method.Name, method.GetParameters().Select(p => p.ParameterType).ToArray());
            if (own == null) {
                throw new NotImplementedException(method.DeclaringType.Name + "." + method.Name);
            }
            try {
                return own.Invoke(target, args);
            } catch (TargetInvocationException e) {
                throw e.InnerException;
            }
        }
    }

    /// <summary>
    /// A code element of any kind, so that the add-in may cast it to the interface of its kind.
    /// </summary>
    public interface AnyCodeElement : CodeElement, CodeNamespace, CodeClass, CodeProperty, CodeVariable, CodeFunction {
    }

    /// <summary>
    /// Visual Studio itself: the active document and the commands that add-ins register.
    /// </summary>
    public class Dte {
        public Document ActiveDocument { get; set; }

        /// <summary>The full name of the command the add-in registered.</summary>
        public string Command { get; private set; }

        public Commands Commands {
            get { return Proxy.Make<Commands>(this); }
        }

        /// <summary>
        /// Only records the command's full name and returns null, whereas Visual Studio creates and
        /// returns a Command; the button text, tooltip, bitmap, contexts and flags are ignored.
        /// </summary>
        public Command AddNamedCommand(AddIn addInInstance, string name, string buttonText, string tooltip, bool msoButton, int bitmap, ref object[] contextUIGUIDs, int disabledFlags) {
            Command = addInInstance.ProgID + "." + name;
            return null;
        }
    }

    /// <summary>
    /// The editor's buffer of one C# file, serving as its Document, ProjectItem and FileCodeModel.
    /// </summary>
    public class TextDocument {
        public string Text;

        public TextDocument(string text) {
            Text = text;
        }

        public ProjectItem ProjectItem {
            get { return Proxy.Make<ProjectItem>(this); }
        }

        public FileCodeModel FileCodeModel {
            get { return Proxy.Make<FileCodeModel>(this); }
        }

        public CodeElements CodeElements {
            get { return new Element(this, vsCMElement.vsCMElementOther, new string[0]).Members; }
        }

        public SyntaxNode Root {
            get { return CSharpSyntaxTree.ParseText(Text).GetRoot(); }
        }

        /// <summary>Sets each line from the one holding start to the one holding end at its brace depth.</summary>
        public void Indent(int start, int end) {
            for (int line = Text.LastIndexOf('\n', Math.Max(start - 1, 0)) + 1; line <= end; ) {
                int first = line;
                while (first < Text.Length && (Text[first] == ' ' || Text[first] == '\t')) {
                    first++;
                }
                string indent = "";
                if (first < Text.Length && Text[first] != '\n' && Text[first] != '\r') {
                    int depth = Root.DescendantTokens().Where(t => t.Span.End <= line).Sum(t => t.IsKind(SyntaxKind.OpenBraceToken) ? 1 : t.IsKind(SyntaxKind.CloseBraceToken) ? -1 : 0);
                    indent = new string(' ', 4 * (Text[first] == '}' ? depth - 1 : depth));
                }
                Text = Text.Substring(0, line) + indent + Text.Substring(first);
                end += indent.Length - (first - line);
                line = Text.IndexOf('\n', line) + 1;
                if (line == 0) {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A TextPoint and EditPoint: a place in the document's text.
    /// </summary>
    public class Point {
        private readonly TextDocument document;
        private int offset;

        public Point(TextDocument document, int offset) {
            this.document = document;
            this.offset = offset;
        }

        public int AbsoluteCharOffset {
            get { return offset + 1; }
        }

        public EditPoint CreateEditPoint() {
            return Proxy.Make<EditPoint>(new Point(document, offset));
        }

        public void Delete(object point) {
            int other = ((TextPoint) point).AbsoluteCharOffset - 1;
            int start = Math.Min(offset, other);
            document.Text = document.Text.Remove(start, Math.Abs(other - offset));
            offset = start;
        }

        public void Insert(string text) {
            document.Text = document.Text.Insert(offset, text);
            offset += text.Length;
        }

        /// <summary>
        /// Only re-indents the touched lines to four spaces per brace depth, whereas Visual Studio
        /// formats the range by the language's rules.
        /// </summary>
        public void SmartFormat(TextPoint point) {
            document.Indent(Math.Min(offset, point.AbsoluteCharOffset - 1), Math.Max(offset, point.AbsoluteCharOffset - 1));
        }
    }

    /// <summary>
    /// A namespace, class, property, field or accessor, found again by its names from the top of the file.
    /// </summary>
    public class Element {
        private readonly TextDocument document;
        private readonly vsCMElement kind;
        private readonly string[] path;

        public Element(TextDocument document, vsCMElement kind, string[] path) {
            this.document = document;
            this.kind = kind;
            this.path = path;
        }

        public vsCMElement Kind {
            get { return kind; }
        }

        public string Name {
            get { return path.Last(); }
        }

        private SyntaxNode Node {
            get {
                SyntaxNode node = document.Root;
                foreach (string name in path) {
                    node = node.ChildNodes().SelectMany(n => n is AccessorListSyntax ? n.ChildNodes() : new[] { n }).First(n => NamesOf(n).Contains(name));
                }
                return node;
            }
        }

        private static IEnumerable<string> NamesOf(SyntaxNode node) {
            if (node is BaseNamespaceDeclarationSyntax) {
                return new[] { ((BaseNamespaceDeclarationSyntax) node).Name.ToString() };
            } else if (node is BaseTypeDeclarationSyntax) {
                return new[] { ((BaseTypeDeclarationSyntax) node).Identifier.Text };
            } else if (node is PropertyDeclarationSyntax) {
                return new[] { ((PropertyDeclarationSyntax) node).Identifier.Text };
            } else if (node is FieldDeclarationSyntax) {
                return ((FieldDeclarationSyntax) node).Declaration.Variables.Select(v => v.Identifier.Text);
            } else if (node is AccessorDeclarationSyntax) {
                return new[] { ((AccessorDeclarationSyntax) node).Keyword.Text };
            }
            return new string[0];
        }

        /// <summary>
        /// Structs, interfaces, enums and methods come back as vsCMElementOther and so are left out
        /// of Members, whereas Visual Studio lists them under their own kinds.
        /// </summary>
        private static vsCMElement KindOf(SyntaxNode node) {
            if (node is BaseNamespaceDeclarationSyntax) {
                return vsCMElement.vsCMElementNamespace;
            } else if (node is ClassDeclarationSyntax) {
                return vsCMElement.vsCMElementClass;
            } else if (node is PropertyDeclarationSyntax) {
                return vsCMElement.vsCMElementProperty;
            } else if (node is FieldDeclarationSyntax) {
                return vsCMElement.vsCMElementVariable;
            }
            return vsCMElement.vsCMElementOther;
        }

        private CodeElement Child(vsCMElement kind, string name) {
            return Proxy.Make<AnyCodeElement>(new Element(document, kind, path.Concat(new[] { name }).ToArray()));
        }

        public CodeElements Members {
            get {
                ArrayList members = new ArrayList();
                foreach (SyntaxNode node in Node.ChildNodes().Where(n => KindOf(n) != vsCMElement.vsCMElementOther)) {
                    foreach (string name in NamesOf(node)) {
                        members.Add(Child(KindOf(node), name));
                    }
                }
                return Proxy.Make<CodeElements>(members);
            }
        }

        public TextPoint StartPoint {
            get { return Proxy.Make<EditPoint>(new Point(document, Node.SpanStart)); }
        }

        public TextPoint EndPoint {
            get { return Proxy.Make<EditPoint>(new Point(document, Node.Span.End)); }
        }

        /// <summary>
        /// Works only on fields, since the cast throws for a property, whereas Visual Studio's
        /// CodeProperty.Type gives the property's type.
        /// </summary>
        public CodeTypeRef Type {
            get { return Proxy.Make<CodeTypeRef>(new { AsString = ((FieldDeclarationSyntax) Node).Declaration.Type.ToString() }); }
        }

        public CodeFunction Getter {
            get { return Accessor("get"); }
        }

        public CodeFunction Setter {
            get { return Accessor("set"); }
        }

        private CodeFunction Accessor(string keyword) {
            AccessorListSyntax accessors = ((PropertyDeclarationSyntax) Node).AccessorList;
            if (accessors == null || !accessors.Accessors.Any(a => a.Keyword.Text == keyword)) {
                return null;
            }
            return (CodeFunction) Child(vsCMElement.vsCMElementFunction, keyword);
        }

        /// <summary>
        /// Position 0 (or null) is the beginning of the class, -1 its end, a code element right after it.
        /// </summary>
        public CodeProperty AddProperty(string getterName, string putterName, object type, object position, vsCMAccess access, object location) {
            ClassDeclarationSyntax clazz = (ClassDeclarationSyntax) Node;
            int at;
            if (position is CodeElement) {
                at = ((CodeElement) position).EndPoint.AbsoluteCharOffset - 1;
            } else if (position == null || (int) position == 0) {
                at = clazz.OpenBraceToken.Span.End;
            } else {
                at = clazz.CloseBraceToken.GetPreviousToken().Span.End;
            }
            string name = getterName ?? putterName;
            string text = "\n" + access.ToString().Substring("vsCMAccess".Length).ToLower() + " "
                + (type is CodeTypeRef ? ((CodeTypeRef) type).AsString : type) + " " + name + " {"
                + (getterName != null ? "\nget { }" : "") + (putterName != null ? "\nset { }" : "") + "\n}";
            document.Text = document.Text.Insert(at, text);
            document.Indent(at + 1, at + text.Length);
            return (CodeProperty) Child(vsCMElement.vsCMElementProperty, name);
        }
    }
}
