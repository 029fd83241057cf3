namespace WFSImplementation
{
    internal enum WFS_ANTI_FRAUD_MODULE  // 위조방지 모듈의 상태
    {
        WFS_CDM_AFMNOTSUPP = 0,
        WFS_CDM_AFMOK = 1,
        WFS_CDM_AFMINOP = 2,
        WFS_CDM_AFMDEVICEDETECTED = 3,
        WFS_CDM_AFMUNKNOWN = 4,
    }

    internal enum WFS_CDM_DISPENSE_MODE  // 지폐 출금 모드
    {
        WFS_CDM_INDIVIDUAL = 0, // 개별 출금
        WFS_CDM_MIX_MINIMUM_NUMBER_OF_BILLS = 1, // 혼합 출금
        WFS_CDM_MIX_EQUAL_EMPTYING_OF_CASH_UNITS = 2, // 혼합 출금
        WFS_CDM_MIX_MAXIMUM_NUMBER_OF_CASH_UNITS = 3, // 혼합 출금
    }

    internal enum WFS_CDM_MIX_TYPE // 혼합 모드 타입
    {
        WFS_CDM_MIXALGORITHM = 1, // 알고리즘에 따른 혼합 출금
        WFS_CDM_MIXTABLE = 2,  // 혼합 테이블에 따른 혼합 출금
    }

    internal enum WFS_CDM_POSITION  // 이동 위치
    {
        WFS_CDM_POSNULL = 0, // NULL 위치 (이동하지 않음)
        WFS_CDM_POSNOTSUPP = WFS_CDM_POSNULL,
        WFS_CDM_POSLEFT = 0x0001,  // 왼쪽 위치
        WFS_CDM_POSRIGHT = 0x0002,  // 오른쪽 위치
        WFS_CDM_POSCENTER = 0x0004,  // 가운데 위치
        WFS_CDM_POSTOP = 0x0040,  // 상단 위치
        WFS_CDM_POSBOTTOM = 0x0080,  // 하단 위치
        WFS_CDM_POSFRONT = 0x0800,  // 전면 위치
        WFS_CDM_POSREAR = 0x1000,  // 후면 위치
    }

    internal enum WFS_CIM_POSITION // 이동 위치
    {
        WFS_CIM_POSNULL = 0, // NULL 위치 (이동하지 않음)
        WFS_CIM_POSNOTSUPP = WFS_CIM_POSNULL,
        WFS_CIM_POSINLEFT = 0x0001,  // 왼쪽 위치
        WFS_CIM_POSINRIGHT = 0x0002,  // 오른쪽 위치
        WFS_CIM_POSINCENTER = 0x0004,  // 가운데 위치
        WFS_CIM_POSINTOP = 0x0008,  // 상단 위치
        WFS_CIM_POSINBOTTOM = 0x0010,  // 하단 위치
        WFS_CIM_POSINFRONT = 0x0020,  // 전면 위치
        WFS_CIM_POSOUTFRONT = 0x1000,  // 전면 출구 위치
    }

    internal enum WFS_DEVICE_CLASS // Service Provider 구분
    {
        WFS_SERVICE_CLASS_CDM = 3, // CDM Service Provider
        WFS_SERVICE_CLASS_CIM = 13, // CIM Service Provider
    }

    internal enum WFS_DISPENSER  // 출금부 상태
    {
        WFS_CDM_DISPOK = 0, // 출금 OK
        WFS_CDM_DISPCUSTATE = 1, // Cash unit 상태 확인
        WFS_CDM_DISPCUSTOP = 2, // Cash Control Error. Cash unit 모듈 오류
        WFS_CDM_DISPCUUNKNOWN = 3, // 상태 알 수 없음
    }
    internal enum WFS_POSITION_STATUS // 위치 상태
    {
        WFS_PSEMPTY = 0, // 지폐 없음, 지폐 출구
        WFS_PSNOTEMPTY = 1, // 지폐가 있음, 지폐 출구
        WFS_PSUNKNOWN = 2, // 상태 알 수 없음
        WFS_PSNOTSUPPORTED = 3, // 지원하지 않음
        WFS_PSFOREIGNITEMS = 4, // 이물질이 있음
    }

    internal enum WFS_SAFE_DOOR // 금고문의 상태
    {
        WFS_CDM_DOORNOTSUPPORTED = 1, // 미지원
        WFS_CDM_DOOROPEN = 2, // 열림
        WFS_CDM_DOORCLOSED = 3, // 닫힘
        WFS_CDM_DOORUNKNOWN = 5, // 알 수 없음
    }

    internal enum WFS_SHUTTER_STATE  // 지폐 출구의 상태
    {
        WFS_SHTCLOSED = 0, // 지폐 출구 닫힌 상태
        WFS_SHTOPEN = 1, // 지폐 출구 열린 상태
        WFS_SHTJAMMED = 2, // 지폐출구가 걸림
        WFS_SHTUNKNOWN = 3, // 지폐출구의 상태 알 수 없음
        WFS_SHTNOTSUPPORTED = 4, // 지폐출구가 지원하지 않음
    }

    internal enum WFS_TRANSPORT // Cash Unit transporter의 상태
    {
        WFS_TPOK = 0, // 정상
        WFS_TPINOP = 1, // 내부 모듈 오류
        WFS_TPUNKNOWN = 2, // 알 수 없음
        WFS_TPNOTSUPPORTED = 3, // 지원하지 않음
    }

    internal enum WFS_TRANSPORT_STATUS  // 전송 모듈의 상태
    {
        WFS_TPSTATEMPTY = 0, // 비어있음
        WFS_TPSTATNOTEMPTY = 1, // 지폐가 있음
        WFS_TPSTATNOTEMPTYCUST = 2, // 지폐출구에 지폐가 있음
        WFS_TPSTATNOTEMPTY_UNK = 3, // 지폐담는 곳에 알 수 없는 물체가 있음
        WFS_TPSTATNOTSUPPORTED = 4, // 지원하지 않음
    }
}
