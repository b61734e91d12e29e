/*
 * Declares five plain enums for agents: scope, kind, team source, file origin and badge.
 */
namespace Estaleiro.Core.Agents;

public enum AgentScope { Persona, Projeto, Global }
public enum AgentKind { Orquestrador, Executor, Dominio, Outro }
public enum TeamSource { Propria, Herdada, Nenhuma }
public enum FileOrigin { Projeto, Equipe }
public enum CentralBadgeKind { Nenhum, Trabalhando, EsperaVoce }
