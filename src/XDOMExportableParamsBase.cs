/*
 * Keeps exportable parameters in an in-memory XDocument whose root is a "Params" element, with one
 * child element per value name holding its text. SaveValueXml and LoadStringXml edit and read that
 * tree, LoadXml replaces it from a file, and FlushXml writes it out. PrepareXml builds an empty
 * tree in the constructor and again whenever loading fails.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace com.bratanix {
  public abstract class XDOMExportableParamsBase : ExportableParamsBase {
    private const string PARAMS_STR = "Params";
    /// <summary>
    /// Created on first flush and reused: UTF-8 without a byte order mark.
    /// </summary>
    private UTF8Encoding NoBOMUTF8;

    protected XDocument xdoc;
    protected XElement xroot;

    protected XDOMExportableParamsBase(string key) : this(true, key) { }

    protected XDOMExportableParamsBase(bool localmachine, string key) : base(localmachine, key) => PrepareXml(); 

    protected sealed override void PrepareXml() {
      // Declaration with no encoding or standalone attribute.
      xdoc = new XDocument {
                             Declaration = new XDeclaration("1.0", null, null)
                           };
      xroot = new XElement(PARAMS_STR);
      xdoc.Add(xroot);
    }

    protected override void SaveValueXml(string valname, object o) {
      // Removes every existing element of that name before adding, so each name ends with at most
      // one element, and a null value just deletes it.
      foreach (var e in xroot.Elements(valname).ToList()) e.Remove();
      if (o == null) return;
      var x = new XElement(valname, o.ToString());
      xroot.Add(x);
    }

    protected override string LoadStringXml(string val_name, object def) {
      var objs = xroot.Elements(val_name);
      string retval = null;
      var sb = new StringBuilder();
      // Uses the last element with that name and joins only its direct text nodes, so child
      // elements are skipped.
      foreach (var x in objs.Last().Nodes()) if (x.NodeType == XmlNodeType.Text) sb.Append(((XText)x).Value);
      if (sb.Length > 0) retval = sb.ToString().Trim();
      // Blank or whitespace-only text falls back to def, and a null def gives null.
      return !string.IsNullOrEmpty(retval) ? retval : def == null ? null : def as string ?? def.ToString();
    }

    protected override bool LoadXml(string xmlfile) {
      bool retval = false;
      try {
        xdoc = XDocument.Load(xmlfile);
        // If the file has no "Params" root, Last throws, and the catch resets to an empty tree and
        // returns false.
        xroot = xdoc.Elements(PARAMS_STR).Last();
        retval = true;
      }
      catch { PrepareXml(); }
      return retval;
    }

    protected override bool FlushXml(string xmlfile) {
      bool retval = false;
      try {
        if (NoBOMUTF8 == null) NoBOMUTF8 = new UTF8Encoding(false);
        var w = new XmlTextWriter(xmlfile, NoBOMUTF8) {Formatting = Formatting.Indented};
        // Disposing the writer flushes and closes the file; any I/O failure just returns false.
        using (w) xdoc.WriteTo(w);
        retval = true;
      }
      catch {
        // ignored
      }

      return retval;
    }
  }
}
