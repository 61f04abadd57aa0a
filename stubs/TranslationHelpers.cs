// Stand-in for the platform SDK's translation helpers (Ixritra.GX.Controls.Helpers). The real
// helpers feed the platform's translation catalogue; this stand-in has none and returns each text
// unchanged.
using System;

namespace Ixritra.GX.Controls.Helpers
{
  /// <summary>
  /// Marks a class for the platform's translation tools; nothing happens at run time.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class TranslationAttribute : Attribute
  {
    public TranslationAttribute(string catalogue, string area)
    {
    }
  }

  /// <summary>
  /// Base of classes whose literals are not translated.
  /// </summary>
  public class NoTranslateClass
  {
    /// <summary>
    /// Marks a literal that is not translated and returns it unchanged.
    /// </summary>
    protected static string _n(string text)
    {
      return text;
    }
  }

  /// <summary>
  /// Base of classes whose texts go through the translation catalogue.
  /// </summary>
  public class TranslateClass : NoTranslateClass
  {
    /// <summary>
    /// Translates through the catalogue; the stand-in has none and returns the text unchanged.
    /// </summary>
    protected static string _(string text)
    {
      return text;
    }
  }
}
