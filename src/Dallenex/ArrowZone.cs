namespace Dallenex;

/// <summary>Le point d'ancrage du cercle — ADR 0012.</summary>
public enum ArrowZone { Free, Engine, Tree, Corpus }
