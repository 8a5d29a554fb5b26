/*
 * Registers the Korean (ko-KR) texts for the export dialogs, making one RegSTR call per English
 * string with a tuple of culture tag and Korean translation. No state stays in this class; the
 * Localizer given to Register receives all 23 entries, which match the other language files in
 * text and order.
 */
namespace ByRhinoView.Export.Localization;

internal static class StringsKo
{
    public static void Register(Localizer L)
    {
        L.RegSTR("byRhinoView Session Export",
            ("ko-KR", "byRhinoView 세션 내보내기"));
        L.RegSTR("byRhinoView HTML Package Export",
            ("ko-KR", "byRhinoView HTML 패키지 내보내기"));
        L.RegSTR("Mesh quality:",
            ("ko-KR", "메시 품질:"));
        L.RegSTR("Max texture size:",
            ("ko-KR", "최대 텍스처 크기:"));
        L.RegSTR("Fast — coarser meshes, smallest file",
            ("ko-KR", "빠름 — 거친 메시, 가장 작은 파일"));
        L.RegSTR("Document — same as Rhino's render mesh setting",
            ("ko-KR", "문서 — Rhino의 렌더 메시 설정과 동일"));
        L.RegSTR("Quality — finest meshes, largest file",
            ("ko-KR", "품질 — 가장 정밀한 메시, 가장 큰 파일"));
        L.RegSTR("Include curves as lines",
            ("ko-KR", "곱선을 선으로 포함"));
        L.RegSTR("Include textures",
            ("ko-KR", "텍스처 포함"));
        L.RegSTR("Save edges from Brep topology (faster and more accurate in the viewer)",
            ("ko-KR", "곱면 위상에서 모서리 저장 (뷰어에서 더 빠르고 정확함)"));
        L.RegSTR("Merge objects to fewer meshes (much faster viewing, less per-object selection)",
            ("ko-KR", "개체를 더 적은 메시로 병합 (훨씬 빠른 표시, 개체별 선택 제한)"));
        L.RegSTR("Compress vertex data (halves size and GPU memory)",
            ("ko-KR", "정점 데이터 압축 (용량과 GPU 메모리 절반)"));
        // The two-part English sentence is split at the same clause in Korean, and the first half
        // ends in a comma to lead into the second.
        L.RegSTR("Objects without a stored render mesh are meshed on export,",
            ("ko-KR", "저장된 렌더 메시가 없는 개체는 내보낼 때 메시로 변환되어,"));
        L.RegSTR("so they appear shaded in the viewer.",
            ("ko-KR", "뷰어에서 쉐이딩되어 표시됩니다."));
        L.RegSTR("Password:",
            ("ko-KR", "암호:"));
        L.RegSTR("Leave empty for no password. The password is not stored anywhere —",
            ("ko-KR", "비워 두면 암호를 사용하지 않습니다. 암호는 어디에도 저장되지 않으므로 —"));
        L.RegSTR("if it is lost, the package cannot be opened.",
            ("ko-KR", "잃어버리면 패키지를 열 수 없습니다."));
        L.RegSTR("Hide the File menu in the package",
            ("ko-KR", "패키지에서 파일 메뉴 숨기기"));
        L.RegSTR("Check for a newer byRhinoView viewer",
            ("ko-KR", "더 새로운 byRhinoView 뷰어 확인"));
        // Unlike the English, the first Korean half already runs through the "so" clause, and the
        // second holds only the result. The two halves therefore match the English only as a pair.
        L.RegSTR("HTML packages embed the viewer. Updates are downloaded after",
            ("ko-KR", "HTML 패키지에는 뷰어가 포함됩니다. 업데이트는 확인을 거쳐 다운로드되므로,"));
        L.RegSTR("asking, so the packages you create stay current.",
            ("ko-KR", "만든 패키지가 항상 최신 상태로 유지됩니다."));
        // "OK" becomes "확인", a Korean word for confirming, not a copy of the English.
        L.RegSTR("OK",
            ("ko-KR", "확인"));
        L.RegSTR("Cancel",
            ("ko-KR", "취소"));
    }
}
