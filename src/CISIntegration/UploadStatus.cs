namespace Obrotro.LTSRAssistant.CISIntegration
{
    /// <summary>
    /// 컴포넌트 업로드 상태 코드
    /// </summary>
    public enum UPLOADSTATUS
    {
        /// <summary>
        /// 설정 상태
        /// </summary>
        STATUS_STOP = 0,

        /// <summary>
        /// 초기화 상태
        /// </summary>
        STATUS_INIT = 1,

        /// <summary>
        /// 시작 상태
        /// </summary>
        STATUS_RUNNING = 2,

        /// <summary>
        /// 일시정지 상태
        /// </summary>
        STATUS_PAUSE = 3,

        /// <summary>
        /// 완료
        /// </summary>
        STATUS_COMPLETE = 4,

        /// <summary>
        /// 사용자 취소
        /// </summary>
        STATUS_CANCELLED = 5,

        /// <summary>
        /// 에러
        /// </summary>
        STATUS_ERROR = 6,
         /// <summary>
        /// 치명적 에러
        /// </summary>
        STATUS_FATAL = 7
    }

    /// <summary>
    /// 업로드 상태 이벤트핸들러 정의
    /// </summary>
    public delegate void UploadStatusDelegate(object sender, UploadStatusEventArgs e);
}
