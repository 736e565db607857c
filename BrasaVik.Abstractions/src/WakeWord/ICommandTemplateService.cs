namespace BrasaVik.Abstractions.WakeWord;

public interface ICommandTemplateService
{
    IReadOnlyList<CommandTemplate> GetAll();
    IReadOnlyList<string> GetCategories();
    IReadOnlyList<CommandTemplate> GetByCategory(string category);
    IEnumerable<CommandTemplate> Search(string query);

    /// <summary>
    /// Creates a ready-to-save CommandMapping from a template, assigned to
    /// the provided group.
    /// </summary>
    CommandMapping Instantiate(CommandTemplate template, Guid? groupId = null);
}
