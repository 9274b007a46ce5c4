namespace mireRa;

/// <summary>
/// An undoable edit of a scenario: UnExecute reverts what Execute did.
/// </summary>
public interface ICommand
{
    string Name { get; }

    void Execute(Scenario scenario);

    void UnExecute(Scenario scenario);
}
