using System.Security.Permissions;

namespace Mono.Options {
  // A delegate that processes option parameter values as they are encountered.
  // For example, <c>-DNAME=VALUE</c> would invoke the delegate with
  //  <c>name</c> as the <c>key</c> and <c>VALUE</c> as the value.

  public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

  // Indicates whether an option takes no OptionValue, a (sometimes) optional
  // OptionValue, or a mandatory OptionValue.
  public enum OptionValueType {
    /// <summary>
    /// The option takes no value.
    /// </summary>
    None,
    Optional,
    Required
  };
}
