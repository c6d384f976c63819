/*
 * Pairs a client request with an async state object so that completion callbacks can report back
 * to the request.
 */
namespace Tordalor.Notifications
{
  internal class UserReqState
  {
    public UserRequest UserReq { get; private set; }
    public object State { get; private set; }

    public UserReqState(UserRequest userReq, object state) {
      UserReq = userReq;
      State = state;
    }
  }
}
