using System;

namespace Melvator.AuthLite.Service.Connectors
{
  /// <summary>
  ///   Thrown for exceptions that occur within a connector.
  /// </summary>
  public class ConnectorException : Exception
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectorException"/> class.
    /// </summary>
    public ConnectorException() : base() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectorException"/> class.
    /// </summary>
    /// <param name="message">The message.</param>
    public ConnectorException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectorException"/> class.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="inner">The inner.</param>
    public ConnectorException(string message, Exception inner)
      : base(message, inner) { }
  }
}
