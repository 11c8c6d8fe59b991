/*
 * Labels how each command-line token was classified during parsing.
 */
namespace CompleteInstall
{
    enum ParameterType
    {
        unknown, 
        option,
        parameter,
        path
    }
}
