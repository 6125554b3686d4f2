/*
 * Event arguments that carry no data of their own.
 */
using System;

namespace Talmezo.Persistence
{
    internal class LessonMapControllerEventArgs : EventArgs
    {
    }
}
