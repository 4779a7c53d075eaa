namespace LandeRia.Storage;

/// <summary>Produces an initial credential.</summary>
public interface ITemporaryCredentialGenerator
{
    /// <summary>
    /// Each call returns a newly generated initial credential string.
    /// </summary>
    string Generate();
}
