namespace Estaleiro.Core.Sessions;

/// <summary>
/// O estado de uma sessão. O motivo de uma espera é um campo à parte (<see cref="WaitReason"/>).
/// </summary>
public enum SessionStatus { Pronta, Trabalhando, Aguardando, Concluida, Encerrada }

/// <summary>
/// State of a task within a session.
/// </summary>
public enum TaskState { EmAndamento, Concluida, Interrompida }

/// <summary>
/// Why a session is waiting.
/// </summary>
public enum WaitReason { Nenhum, Permissao, Pergunta, Plano, Informacao }
