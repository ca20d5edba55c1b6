namespace Dallenex;

/// <summary>Le point d'ancrage du cercle.</summary>
public enum ArrowZone { Free, Engine, Tree, Corpus }
