/*
 * Declares an empty public class whose parameterless constructor does nothing and which holds no
 * state.
 */
namespace DiagnosticSupport
{
    public class BTtransponder
    {
        public BTtransponder()
        {
        }

    }
}
