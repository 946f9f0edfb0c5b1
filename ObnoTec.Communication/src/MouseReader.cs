/*
 * A BaseReader with no members of its own, used as the simulators' connection.
 */
namespace ObnoTec.Communication
{
    public class MouseReader : BaseReader
	{

        public MouseReader()
            : base()
        {

        }
	}
}
