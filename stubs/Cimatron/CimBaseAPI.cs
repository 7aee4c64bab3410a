/*
 * Stand-in for the Cimatron API interop assembly interop.CimBaseAPI: the command interfaces the
 * host queries for an add-in command, the document categories it asks about, and the entity
 * type codes. Only the members the add-in and the stand-in host use.
 */
namespace interop.CimBaseAPI
{
    /// <summary>Command the host runs when its button is clicked.</summary>
    public interface ICimCommand
    {
        void Execute();
    }

    /// <summary>Texts the host shows for a command.</summary>
    public interface ICreateCommand
    {
        string GetTooltip();
        string GetCommandName();
    }

    /// <summary>Where the host places the command on its ribbon.</summary>
    public interface ICimCommandRibbonSupport
    {
        string GetRibbonTabName();
        string GetRibbonGroupName();
    }

    /// <summary>Document categories; DRAWING = 4 and _2D_DOC = 5 as the add-in expects.</summary>
    public enum ECommandCategory
    {
        ECC_2D = 3,
        DRAWING = 4,
        _2D_DOC = 5,
    }

    /// <summary>Entity type codes; each value equals its EntityEnumType counterpart.</summary>
    public enum EType
    {
        Face = 2,
        Solid = 3,
        UCS = 4,
    }
}
