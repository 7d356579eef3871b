namespace XC2.Core;

/// <summary>업데이트 확인 결과.</summary>
public sealed record UpdateCheckResult(
    string CurrentVersion,          // 현재 버전
    string LatestVersion,           // 최신 릴리스의 버전 문자열
    string LatestTag,               // 매칭된 릴리스 태그
    bool HasUpdate,
    string ReleaseName,
    string ReleaseNotes,            // Markdown
    string ReleaseUrl,              // 릴리스 페이지 URL
    string PublishedAt,
    string AssetName,               // ZIP 에셋 이름
    string AssetUrl,                // ZIP 에셋 다운로드 URL
    long AssetSizeBytes,
    string ChecksumsUrl,            // 체크섬 파일 URL
    DateTime CheckedAt,
    string? Error = null,
    string? ChecksumAssetName = null); // 체크섬 에셋 이름

/// <summary>업데이트 진행률 이벤트.</summary>
public sealed record UpdateProgress(
    string Stage,
    double Percent,
    string Detail,
    bool IsDone = false,
    bool IsError = false);

/// <summary>업데이트 적용 결과.</summary>
public sealed record UpdateApplyResult(
    bool Success,
    string TargetTag,
    int FilesUpdated,
    int AddedHintsCount,
    int TotalHintsCount,
    bool LauncherReplaced,
    string NewLauncherPath,
    string Summary);
