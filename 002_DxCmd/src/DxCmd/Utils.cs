/*
 * Console helpers for the command line: colored error, warning and debug lines, an indented
 * plain-text dump of XML, and OutputDxComMessage, which prints a DxComMessage's first parameter as
 * text or formatted XML and returns an exit code. Each colored writer saves
 * Console.ForegroundColor and restores it after writing. The password helpers wrap Common.Encrypt
 * and Common.Decrypt and treat a failed decrypt as meaning the value is plain text.
 */
using System;
using System.Collections.Generic;
using System.CommandLine.Parsing;
using System.Linq;
using System.Xml;
using ObtaLio;
using Newtonsoft.Json;
using static DxCmd.Commands.SpecialFolders;

namespace DxCmd;

public static class Utils
{
  public const int STATUS_SUCCESS = 0;

  public static string Indent(int i) => new(' ', i);

  // Print XML to user-friendly plaintext
  public static void PrintXmlToPlainText(XmlDocument doc) => PrintXmlToPlainText(doc.DocumentElement);

  /// <summary>
  /// Returns every MessageFormat value in the order Enum.GetValues gives them, which is sorted by
  /// underlying value.
  /// </summary>
  public static MessageFormat[] GetAllFormats() => (MessageFormat[])Enum.GetValues(typeof(MessageFormat));

  /// <summary>
  /// Prints the optional info first in the current color, then the exception's FullMessage in red.
  /// ex must not be null, because it is dereferenced with the null-forgiving operator.
  /// </summary>
  public static void WriteError(Exception? ex, string? info = null) {
    var original = Console.ForegroundColor;
    if (info != null) {
      Console.WriteLine(info);
    }

    var error = ex!.FullMessage();
    Console.ForegroundColor = ConsoleColor.Red;
    Console.WriteLine(error);
    Console.ForegroundColor = original;
  }

  /// <summary>
  /// Prints both the info and the message's first parameter in red through the string overload.
  /// Params must have at least one entry.
  /// </summary>
  public static void WriteError(DxComMessage msg, string? info = null) {
    if (info != null) {
      WriteError(info);
    }

    WriteError(msg.Params[0]);
  }

  public static void WriteError(string? str) {
    var original = Console.ForegroundColor;
    var error    = str;
    Console.ForegroundColor = ConsoleColor.Red;
    Console.WriteLine(error);
    Console.ForegroundColor = original;
  }

  public static void WriteWarning(string str) {
    var original = Console.ForegroundColor;
    var warning  = str;
    Console.ForegroundColor = ConsoleColor.Yellow;
    Console.WriteLine(warning);
    Console.ForegroundColor = original;
  }

  public static void WriteDebug(string? str) {
    var original = Console.ForegroundColor;
    var debug    = $"[DEBUG] {str}";
    Console.ForegroundColor = ConsoleColor.Yellow;
    Console.WriteLine(debug);
    Console.ForegroundColor = original;
  }

  public static readonly Dictionary<string, object> _managedDiskFilter = new() { { "managed", true } };
  
  public static readonly Dictionary<string, object> _excludeExVhost = new() { { "exvhost", false } };
  
  /// <summary>
  /// Null or empty input gives null. Any exception from Common.Decrypt is swallowed and the input
  /// is returned unchanged, so a plain-text value passes straight through.
  /// </summary>
  public static string? DecryptPassword(string? password) {
    if (string.IsNullOrEmpty(password)) {
      return null;
    }

    try {
      password = Common.Decrypt(password);
    } catch {
      // Could not be decrypted
    }

    return password;
  }

  /// <summary>
  /// A successful Decrypt is taken to mean the value is already encrypted, and it is returned
  /// unchanged; the value is encrypted only when decryption throws.
  /// </summary>
  public static string EncryptPassword(string? password, bool encryptGuid = true) {
    try {
      Common.Decrypt(password!);
    } catch {
      // With encryptGuid false, a value in the 36-character hyphenated GUID form "D" is returned
      // without encryption.
      if (!encryptGuid && Guid.TryParseExact(password, "D", out _)) {
        return password;
      }

      // in this case you gave us a plain text password, and it is not fully encrypted so encrypt it for you
      password = Common.Encrypt(password!);
    }

    return password;
  }

  /// <summary>
  /// Reads only the first token of the argument result.
  /// </summary>
  public static string EncryptPassword(ArgumentResult result, bool encryptGuid = true) =>
    EncryptPassword(result.Tokens[0].Value, encryptGuid);

  /// <summary>
  /// Walks the tree depth-first. Each element prints as "name: text", using its first direct text
  /// child, with its attributes two spaces deeper and then every child node recursively two spaces
  /// deeper. For &lt;a x="1"&gt;&lt;b&gt;hi&lt;/b&gt;&lt;/a&gt; this prints "a: ", "  x: 1", "  b:
  /// hi". The while loop runs at most once.
  /// </summary>
  public static void PrintXmlToPlainText(XmlNode? node, int i = 0) {
    while (true) {
      if (node == null) {
        return;
      }

      var body   = node.ChildNodes.OfType<XmlNode>().FirstOrDefault(n => n.NodeType == XmlNodeType.Text)?.InnerText;
      var indent = Indent(i);
      if (node.NodeType == XmlNodeType.Element) {
        Console.WriteLine($"{indent}{node.Name}: {body}");
        if (node.Attributes is not null && node.Attributes.OfType<XmlAttribute>().Any()) {
          foreach (var att in node.Attributes) {
            Console.WriteLine($"{Indent(i + 2)}{((XmlAttribute)att).Name}: {((XmlAttribute)att).InnerText}");
          }
        }
      }

      foreach (var childNode in node) {
        PrintXmlToPlainText((XmlNode)childNode, i + 2);
      }

      break;
    }
  }

  /// <summary>
  /// Wraps raw XML as a message with Status 0 so it goes through the same formatting path.
  /// </summary>
  public static int OutputDxComMessage(string xml, MessageFormat format) =>
    OutputDxComMessage(new DxComMessage { Status = 0, Params = new List<string?> { xml } }, format);
  
  /// <summary>
  /// In Text mode the first parameter is parsed as XML and printed as indented text. If it is not
  /// XML, the raw string is printed, in red when Status is non-zero. In Xml mode it is saved
  /// through StringWriterWithEncoding for formatted output. Any other format prints nothing and
  /// returns Status.
  /// </summary>
  public static int OutputDxComMessage(DxComMessage msg, MessageFormat format) {
    var doc = new XmlDocument();

    try {
      switch (format) {
        case MessageFormat.Text: {
          var original = Console.ForegroundColor;

          // Try to treat message like XML
          try {
            doc.LoadXml(msg.Params[0]);
            PrintXmlToPlainText(doc);
          } catch {
            if (msg.Status != 0) {
              var error = msg.Params[0];
              Console.ForegroundColor = ConsoleColor.Red;
              Console.WriteLine(error);
            } else {
              Console.WriteLine(msg.Params[0]);
            }
          }

          Console.ForegroundColor = original;
          break;
        }
        case MessageFormat.Xml: {
          doc.LoadXml(msg.Params[0]);

          using var sw = new StringWriterWithEncoding();
          doc.Save(sw);
          Console.WriteLine(sw.ToString());
          break;
        }
      }
    } catch (Exception e) {
      WriteError(msg);
      if (msg.Status == 0) WriteError(e);
      // Never returns 0 after a failure: a Status of 0 becomes 1, and any other Status is returned
      // as is.
      return msg.Status == 0 ? 1 : msg.Status;
    }

    return msg.Status;
  }
}
