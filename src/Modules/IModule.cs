namespace VelnoNix.Modules;

/// <summary>Un module du scan : il lit la machine et consigne ce qu'il trouve dans le contexte.</summary>
public interface IModule
{
    string Code { get; }
    string Nom { get; }
    void Executer(Contexte ctx);
}
