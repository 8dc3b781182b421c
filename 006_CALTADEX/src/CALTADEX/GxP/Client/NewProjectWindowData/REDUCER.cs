/*
 * Turns a STATE and an action object into a new STATE through record with-expressions without
 * changing the old one; an action of any other type returns the same instance.
 */
using System.Collections.Immutable;
using System.Linq;

namespace CALTADEX.GxP.Client.NewProjectWindowData;

public static class REDUCER
{
    public static STATE Reducer(STATE s, object action)
    {
        if (action is ACTION.SetBusyText sbt)
            return s with { busyText = sbt.text };
        else if(action is ACTION.AddFiles af)
            return s with { files = s.files.AddRange(af.files) };
        else if (action is ACTION.RemoveFile rf)
            return s with { files = s.files.Remove(rf.file) };
        else if (action is ACTION.Verify v)
        {
            // Each item with the matching filename is rebuilt with only its name and the new
            // result; the other items stay as they are.
            var files = s.files.Select(x =>
                {
                    if (x.filename != v.file)
                        return x;
                    else
                        return new InputItem() { filename = x.filename, hashVerification = v.verification };
                }
                );
            return s with { files = files.ToImmutableList() };
        }
   
        return s;
    }
}
