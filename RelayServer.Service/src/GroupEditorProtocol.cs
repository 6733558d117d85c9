using System.Text.Json.Serialization;
using System.Security.Cryptography.X509Certificates;
using Shared;

namespace RelayServer.Service;

/// <summary>Estratégia do servidor ao editor de grupos quando o snapshot
/// enviado fica obsoleto enquanto a janela está aberta.</summary>
public enum GroupEditorAction
{
    /// <summary>O snapshot continua válido; salvar usa o snapshot aberto.</summary>
    Keep,

    /// <summary>O backend mudou sem conflito local; a janela deve recarregar.</summary>
    Reload,

    /// <summary>O backend mudou desde o último salvamento; a janela deve
    /// recarregar antes de aceitar outro salvamento.</summary>
    Conflict
}

/// <summary>Onde a senha pode vir.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PasswordMode
{
    /// <summary>Sem senha.</summary>
    None,
    /// <summary>
    /// Serialized by name through JsonStringEnumConverter, so renaming a member changes the JSON
    /// value, while reordering does not.
    /// </summary>
    Own,
    Auto,
}

public enum SetPasswordStatus
{
    Ok,
    NotFound,
    Required,
    ManagedByServer
}

public interface IAccessStore
{
    PeerContext? Resolve(X509Certificate2 cert, out string error);
    RegistrationResult Register(PeerContext groupPeer, PublicKey key, string name, X509Certificate2? legacyCertificate);
    X509Certificate2 IssueDeviceCertificate(string groupId, string deviceId, PublicKey key);
    AccessPolicy PolicyFor(string groupId, string deviceId);
    /// <summary>Senha a aplicar na sessão de um peer ao logon. mode=None → sessão
    /// aberta (Password vazio).</summary>
    (bool Ok, PasswordMode Mode, string Password) PasswordFor(string groupId, string deviceId);
    /// <summary>
    /// password is nullable, and the outcome is reported only through the returned status.
    /// </summary>
    SetPasswordStatus SetPassword(string groupId, string deviceId, string? password);
    void SessionCompleted(string groupId, string deviceId);
    void Touch(string groupId, string deviceId);
    bool IsStillAllowed(PeerContext peer);
}
