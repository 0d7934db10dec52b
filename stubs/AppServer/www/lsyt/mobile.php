<!DOCTYPE html>
<html>
<head><meta charset="utf-8"><title>mobile</title></head>
<body>
<h1>移动终端</h1>
<p><a href="mobile.php?view=notice" target="_blank">通知</a></p>
<p><a href="mobile.php?view=list">列表</a></p>
</body>
</html>
