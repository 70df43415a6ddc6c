/*
 * Boolean-to-text selection, with String as the value type.
 */
using System;

namespace Dormerio.Converter
{
  public class BoolToTextConverter : BoolToValueConverter<String>
  {
  }
}
